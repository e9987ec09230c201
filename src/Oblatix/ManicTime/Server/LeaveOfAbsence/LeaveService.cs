/*
 * Removes leaves from the "Leaves" table: every leave of one user in a single locked rewrite.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService(JsonFileStore store)
{
    private const string Table = "Leaves";

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        store.UpdateAsync<Leave, int>(Table, leaves => leaves.RemoveAll(l => l.UserId == userId), cancellationToken);
}
