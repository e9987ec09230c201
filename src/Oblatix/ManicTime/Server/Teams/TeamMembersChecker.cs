using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the teams in which the current user's member entry holds
    /// <paramref name="operation"/>; a member of several such teams is listed once per team.
    /// </summary>
    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var currentUserId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams
            .Where(t => t.Members.Any(m => m.UserId == currentUserId && m.Operations.Contains(operation)))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != currentUserId);
    }
}
