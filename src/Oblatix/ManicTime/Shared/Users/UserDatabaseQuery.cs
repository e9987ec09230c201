namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users <see cref="IUserDatabase.GetAsync"/> returns. Null filters match every user.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// Every user not marked as deleted, archived ones included.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new() { IncludeArchived = true };

    public bool IncludeMarkedAsDeleted { get; init; }
    public bool IncludeArchived { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public int[]? UserIds { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}
