/*
 * Reads and deletes AllowedLeave records in the "AnnualLeaves" JSON table, each call loading the
 * whole table under its file lock.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeaveDatabase(JsonFileStore store)
{
    private const string Table = "AnnualLeaves";

    public async Task<AllowedLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var allowedLeaves = await store.ReadAsync<AllowedLeave>(Table, cancellationToken).ConfigureAwait(false);
        return allowedLeaves.ToArray();
    }

    /// <summary>
    /// An unknown id removes nothing, but the table is still rewritten.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        store.UpdateAsync<AllowedLeave, int>(Table, allowedLeaves => allowedLeaves.RemoveAll(a => a.Id == id), cancellationToken);
}
