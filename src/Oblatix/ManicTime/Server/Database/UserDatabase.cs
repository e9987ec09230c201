/*
 * Stores ServerUser records in the "Users" JSON table through JsonFileStore, so every call loads
 * or rewrites the whole file under that file's lock. Queries filter the loaded list in memory,
 * saves get ids from SaveWithIdAsync, and productivity deletions go to the assignment table
 * through an AssignmentUpdater.
 */
using Oblatix.ManicTime.Server.ProductivityAndCategories;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// Keeps the users in the "Users" table; type and key match regardless of the key's case.
/// </summary>
public class UserDatabase(JsonFileStore store) : IUserDatabase
{
    private const string Table = "Users";

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        var users = await store.ReadAsync<ServerUser>(Table, cancellationToken).ConfigureAwait(false);
        // A null query field or a set Include flag skips its filter; a query with UserKey "abc"
        // finds a user keyed "ABC" only if the other filters pass too.
        return users.Where(u =>
                (query.IncludeMarkedAsDeleted || !u.Deleted) &&
                (query.IncludeArchived || !u.Archived) &&
                (query.UserType == null || u.UserType == query.UserType) &&
                (query.UserKey == null || string.Equals(u.UserKey, query.UserKey, StringComparison.OrdinalIgnoreCase)) &&
                (query.UserIds == null || query.UserIds.Contains(u.UserId)))
            .ToArray();
    }

    /// <summary>
    /// A user with UserId 0 gets the highest stored id + 1 (stored 3 and 7 give 8), and the
    /// returned user carries it.
    /// </summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        store.SaveWithIdAsync(Table, user, u => u.UserId, (u, id) => u with { UserId = id }, cancellationToken);

    /// <summary>
    /// Same as SaveAsync, but the saved user is not handed back.
    /// </summary>
    public Task AddOrUpdateUserAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// An unknown id removes nothing, yet the table file is still rewritten.
    /// </summary>
    public Task DeleteAsync(int? userId, CancellationToken cancellationToken) =>
        store.UpdateAsync<ServerUser, int>(Table, users => users.RemoveAll(u => u.UserId == userId), cancellationToken);

    public Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        // Gives null when no user has the id; otherwise the SetPrimaryTeamId result replaces the
        // stored record and is returned.
        return store.UpdateAsync<ServerUser, ServerUser?>(Table, users =>
        {
            var index = users.FindIndex(u => u.UserId == userId);
            if (index < 0)
            {
                return null;
            }

            return users[index] = users[index].SetPrimaryTeamId(primaryTeamId);
        }, cancellationToken);
    }

    // Productivity assignments are kept in one table without kinds, so each of the three removes
    // every assignment of the user.
    public Task DeleteUserProductivityStateAssignmentsForAllMembersAsync(int? userId, CancellationToken cancellationToken) =>
        DeleteProductivityAssignmentsAsync(userId, cancellationToken);

    public Task DeleteUserProductivityAssignmentsForAllMembersAsync(int? userId, CancellationToken cancellationToken) =>
        DeleteProductivityAssignmentsAsync(userId, cancellationToken);

    public Task DeleteUserProductivityStateAssignmentForMemberAsync(int? userId, CancellationToken cancellationToken) =>
        DeleteProductivityAssignmentsAsync(userId, cancellationToken);

    /// <summary>
    /// Assignments with a null UserId, which apply to every user, are kept, and a null userId
    /// removes nothing; the using disposes the updater after its commit.
    /// </summary>
    private async Task DeleteProductivityAssignmentsAsync(int? userId, CancellationToken cancellationToken)
    {
        using var updater = new AssignmentUpdater(store);
        updater.DeleteRange(a => a.UserId.HasValue && a.UserId == userId);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
