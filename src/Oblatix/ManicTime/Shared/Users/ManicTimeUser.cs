using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user who signs in with an e-mail address as username; its key is the lower-cased username.
/// The secrets are the plain values a request carries.
/// </summary>
public class ManicTimeUser(
    string username,
    string? displayName,
    string? password,
    string? token,
    string? cookieSecret,
    string? lockSecret,
    string? passwordResetSecret) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username.ToLower();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// True when the username is a plain e-mail address, without a display name around it.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
}
