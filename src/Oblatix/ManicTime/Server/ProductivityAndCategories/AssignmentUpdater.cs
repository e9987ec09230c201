using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories;

/// <summary>
/// Collects deletions of productivity assignments and applies them together at
/// <see cref="CommitAsync"/>; disposing it without a commit changes nothing.
/// </summary>
public sealed class AssignmentUpdater(JsonFileStore store) : IDisposable
{
    private readonly List<Func<ProductivityAssignment, bool>> _deletions = [];

    public void DeleteAll() => _deletions.Add(_ => true);

    public void DeleteRange(Func<ProductivityAssignment, bool> predicate) => _deletions.Add(predicate);

    public Task CommitAsync(CancellationToken cancellationToken) =>
        store.UpdateAsync<ProductivityAssignment, int>(AssignmentUpdaterFactory.Table,
            assignments => assignments.RemoveAll(a => _deletions.Any(delete => delete(a))), cancellationToken);

    public void Dispose() => _deletions.Clear();
}
