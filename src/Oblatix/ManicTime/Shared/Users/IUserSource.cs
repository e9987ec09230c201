namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from; <see cref="UserType"/> and <see cref="UserKey"/> identify its stored user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
