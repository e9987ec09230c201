using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists belong to the whole tenant.
/// </summary>
public class TagCombinationListDatabase(JsonFileStore store)
{
    private const string Table = "TagCombinationLists";

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        store.UpdateAsync<TagCombinationList, int>(Table, lists => lists.RemoveAll(_ => true), cancellationToken);
}
