using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave types belong to the whole tenant.
/// </summary>
public class LeaveTypeDatabase(JsonFileStore store)
{
    private const string Table = "LeaveTypes";

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        store.UpdateAsync<LeaveType, int>(Table, leaveTypes => leaveTypes.RemoveAll(_ => true), cancellationToken);
}
