using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings documents read at one moment, the first layer holding a root key winning, over the
/// configuration.
/// </summary>
internal class GlobalAppSettingsSnapshot(JsonObject[] layers, IConfiguration? configuration) : IGlobalAppSettingsSnapshot
{
    public JsonNode? GetStored(string key) =>
        layers.Select(layer => layer[key]).FirstOrDefault(value => value != null);

    public IConfigurationSection? GetFallback(string key) => configuration?.GetSection(key);
}
