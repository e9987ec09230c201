using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Teams;

public class TeamDatabase(JsonFileStore store)
{
    private const string Table = "Teams";

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var teams = await store.ReadAsync<Team>(Table, cancellationToken).ConfigureAwait(false);
        return teams.ToArray();
    }

    /// <summary>
    /// A team with Id 0 is added with the next free Id. The saved team is returned.
    /// </summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken) =>
        store.SaveWithIdAsync(Table, team, t => t.Id, (t, id) => t with { Id = id }, cancellationToken);
}
