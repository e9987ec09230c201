namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// A user with UserId 0 is added with the next free id; the saved user is returned.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task AddOrUpdateUserAsync(ServerUser user, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds);

    /// <summary>
    /// Removes the stored user for good.
    /// </summary>
    Task DeleteAsync(int? userId, CancellationToken cancellationToken);

    Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);

    Task DeleteUserProductivityStateAssignmentsForAllMembersAsync(int? userId, CancellationToken cancellationToken);

    Task DeleteUserProductivityAssignmentsForAllMembersAsync(int? userId, CancellationToken cancellationToken);

    Task DeleteUserProductivityStateAssignmentForMemberAsync(int? userId, CancellationToken cancellationToken);
}
