/*
 * Creates AssignmentUpdater instances over the shared store; Table names the table those updaters
 * commit to.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories;

public class AssignmentUpdaterFactory(JsonFileStore store)
{
    internal const string Table = "ProductivityAssignments";

    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new AssignmentUpdater(store));
}
