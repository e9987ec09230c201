using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

public class CategoryAutomaticAssignmentService(JsonFileStore store)
{
    private const string Table = "AutomaticCategoryAssignments";

    /// <summary>
    /// Removes the automatic category assignments of the removed user.
    /// </summary>
    public Task OnUserRemovedAsync(int userId, CancellationToken cancellationToken) =>
        store.UpdateAsync<AutomaticAssignment, int>(Table, assignments => assignments.RemoveAll(a => a.UserId == userId), cancellationToken);
}
