using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A read-only view of the settings; values are read by root key through the extension methods.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The stored value of a root key, or null when no settings document of the view holds it.
    /// </summary>
    JsonNode? GetStored(string key);

    /// <summary>
    /// The configuration section a root key falls back to when nothing is stored, or null when the
    /// view has no configuration fallback.
    /// </summary>
    IConfigurationSection? GetFallback(string key);
}
