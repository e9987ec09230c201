/*
 * Decides which users the current user may see, optionally limited to given ids. It checks the
 * multitenancy switch and a few shortcuts first, queries the user database only when those do not
 * apply, then returns everything if the token grants ViewUsers or otherwise filters down to
 * authorized team members plus the current user.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        this._authorizationTokenAccessor = authorizationTokenAccessor;
        this._userAccessor = userAccessor;
        this._userDatabase = userDatabase;
        this._multitenancySettings = multitenancySettings;
        this._teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// A null id list means no id filter, so every user in the database is a candidate.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await this.GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // An empty id list returns an empty result with no database query; a null list does not
        // match this check.
        if (userIdsToCheck?.Length == 0)
        {
            return [];
        }

        if (this._multitenancySettings.Enabled)
        {
            // With multitenancy on, only the current user can be returned, and only when there is
            // no filter or the filter contains that user's id.
            return userIdsToCheck == null || userIdsToCheck.Contains(this._userAccessor.User.UserId) 
                ? [this._userAccessor.User]
                : [];
        }

        if (userIdsToCheck is {Length: 1} && userIdsToCheck[0] == this._userAccessor.User.UserId)
        {
            return [this._userAccessor.User];
        }

        var users = userIdsToCheck == null 
            ? await this._userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) 
            : await this._userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // A token granting ViewUsers returns every loaded user; requested ids missing from the
        // database are simply absent.
        if (this._authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var otherTeamMembersCurrentUserIsMemberOf = await this._teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);

        // Example: ids [3, 5, 7], current user 5 and visible team member 3 give the set {3, 5}, so
        // users 3 and 5 are returned if they exist.
        var returnUserIds = otherTeamMembersCurrentUserIsMemberOf
            .Select(a => a.UserId)
            .Append(this._userAccessor.User.UserId)
            .ToHashSet();

        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
