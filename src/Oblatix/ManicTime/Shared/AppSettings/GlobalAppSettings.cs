using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Keeps one JSON document per settings scope in &lt;DataDir&gt;/Settings (Global.json, User_7.json, …);
/// a root key no document holds falls back to the configuration. Updaters are handed out one at a
/// time, so each reads, changes and writes the documents without another updater in between.
/// </summary>
public class GlobalAppSettings(IConfiguration configuration) : IDynamicSettingsSource
{
    private readonly SemaphoreSlim _updaterLock = new(1, 1);

    public IGlobalAppSettingsSnapshot GetSnapshot() =>
        new GlobalAppSettingsSnapshot([Load(TenantScope)], configuration);

    /// <summary>
    /// <paramref name="selectLayers"/> gets each source with its documents and returns the layers to
    /// read, first wins (null: the stored documents as they are); only the global scope of each layer
    /// is read. <paramref name="includeConfiguration"/> adds the configuration below the layers.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(
        Func<(IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[], IReadOnlyDictionary<SettingsScope, DynamicSettings>[]>? selectLayers,
        bool includeConfiguration)
    {
        var documents = new Dictionary<SettingsScope, DynamicSettings>
        {
            [SettingsScopes.Global] = new DynamicSettings(Load(SettingsScopes.Global)),
        };
        (IDynamicSettingsSource, IReadOnlyDictionary<SettingsScope, DynamicSettings>)[] sources = [(this, documents)];
        var layers = selectLayers != null ? selectLayers(sources) : [documents];
        return new GlobalAppSettingsSnapshot(
            layers.Where(layer => layer.ContainsKey(SettingsScopes.Global)).Select(layer => layer[SettingsScopes.Global].Serialize()).ToArray(),
            includeConfiguration ? configuration : null);
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScopes.Global], cancellationToken);

    /// <summary>
    /// An updater for the tenant scope; this server has no tenants, so that is the global scope.
    /// </summary>
    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([TenantScope], cancellationToken);

    /// <summary>
    /// Waits until no other updater is open; the updater writes to the last of the scopes.
    /// </summary>
    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(IEnumerable<SettingsScope> scopes, CancellationToken cancellationToken = default)
    {
        await _updaterLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GlobalAppSettingsUpdater(this, scopes.ToArray(), configuration);
    }

    private static SettingsScope TenantScope => SettingsScopes.Global;

    internal JsonObject Load(SettingsScope scope)
    {
        var path = PathOf(scope);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
    }

    /// <summary>
    /// Writes through a temporary file, so a snapshot never reads a half-written document; an empty
    /// document removes the file.
    /// </summary>
    internal async Task SaveAsync(SettingsScope scope, JsonObject document, CancellationToken cancellationToken)
    {
        var path = PathOf(scope);
        if (document.Count == 0)
        {
            File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, document.ToJsonString(GlobalAppSettingsSnapshotExtensions.JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, path, true);
    }

    internal void ReleaseUpdater() => _updaterLock.Release();

    private string PathOf(SettingsScope scope) =>
        Path.Combine(configuration["DataDir"]!, "Settings", (scope.Id == "" ? scope.Name : $"{scope.Name}_{scope.Id}") + ".json");
}
