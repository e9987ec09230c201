using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRoleDatabase(JsonFileStore store)
{
    private const string Table = "ServerRoles";

    public async Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var roles = await store.ReadAsync<ServerRole>(Table, cancellationToken).ConfigureAwait(false);
        return roles.ToArray();
    }

    /// <summary>
    /// A role with Id 0 is added with the next free Id; any other replaces the stored role with its
    /// Id, or is added when none is stored.
    /// </summary>
    public Task SaveAsync(ServerRole role, CancellationToken cancellationToken) =>
        store.SaveWithIdAsync(Table, role, r => r.Id, (r, id) => r with { Id = id }, cancellationToken);

    /// <summary>
    /// Takes the user out of every role; roles left without users are kept.
    /// </summary>
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        return store.UpdateAsync<ServerRole, int>(Table, roles =>
        {
            for (var i = 0; i < roles.Count; i++)
            {
                if (roles[i].UserIds.Contains(userId))
                {
                    roles[i] = roles[i] with { UserIds = roles[i].UserIds.Where(id => id != userId).ToArray() };
                }
            }

            return roles.Count;
        }, cancellationToken);
    }
}
