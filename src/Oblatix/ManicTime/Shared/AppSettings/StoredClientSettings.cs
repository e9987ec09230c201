using System.Text.Json;
using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The client settings the server hands to its clients; <see cref="Global"/> holds those for every
/// client, with camel-cased keys ("licensing", …).
/// </summary>
public record StoredClientSettings(JsonObject? Global)
{
    public ClientSettingsDto? DeserializeGlobal() => Global?.Deserialize<ClientSettingsDto>(JsonSerializerOptions.Web);
}
