using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A copy of the documents of its scopes: reads see the copy (the last scope first) over the
/// configuration, changes go to the last scope, and only <see cref="CommitAsync"/> writes the changed
/// documents. Disposing it lets the next updater in.
/// </summary>
public class GlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    private readonly GlobalAppSettings _owner;
    private readonly SettingsScope[] _scopes;
    private readonly IConfiguration _configuration;
    private readonly Dictionary<SettingsScope, JsonObject> _documents = new();
    private readonly HashSet<SettingsScope> _changed = new();
    private bool _disposed;

    internal GlobalAppSettingsUpdater(GlobalAppSettings owner, SettingsScope[] scopes, IConfiguration configuration)
    {
        _owner = owner;
        _scopes = scopes;
        _configuration = configuration;
    }

    public JsonNode? GetStored(string key) =>
        Enumerable.Reverse(_scopes).Select(scope => Document(scope)[key]).FirstOrDefault(value => value != null);

    public IConfigurationSection? GetFallback(string key) => _configuration.GetSection(key);

    /// <summary>
    /// The root keys stored in the updater's scopes (configuration defaults are not listed).
    /// </summary>
    public IEnumerable<string> GetAllRootKeys() =>
        _scopes.SelectMany(scope => Document(scope).Select(property => property.Key)).Distinct().ToArray();

    public void Delete(string key)
    {
        foreach (var scope in _scopes)
        {
            if (Document(scope).Remove(key))
                _changed.Add(scope);
        }
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        foreach (var scope in _changed)
            await _owner.SaveAsync(scope, _documents[scope], cancellationToken).ConfigureAwait(false);
        _changed.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _owner.ReleaseUpdater();
    }

    internal void Set<T>(string key, T value)
    {
        var scope = _scopes[^1];
        Document(scope)[key] = JsonSerializer.SerializeToNode(value, GlobalAppSettingsSnapshotExtensions.JsonOptions);
        _changed.Add(scope);
    }

    /// <summary>
    /// The copy of a scope's document, read on first use; any scope can be reached, not only the
    /// updater's own.
    /// </summary>
    internal JsonObject Document(SettingsScope scope)
    {
        if (!_documents.TryGetValue(scope, out var document))
        {
            document = _owner.Load(scope);
            _documents[scope] = document;
        }

        return document;
    }

    internal void MarkChanged(SettingsScope scope) => _changed.Add(scope);
}
