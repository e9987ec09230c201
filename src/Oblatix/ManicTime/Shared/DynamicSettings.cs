using System.Text.Json;
using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// One JSON object of settings; <see cref="Update{T}"/> returns a changed copy and leaves this one,
/// and the object it was made from, as they were.
/// </summary>
public class DynamicSettings(JsonObject? settings)
{
    private readonly JsonObject _settings = settings?.DeepClone().AsObject() ?? new JsonObject();

    /// <summary>
    /// Sets <paramref name="key"/> to <paramref name="value"/> serialized with camel-cased names.
    /// </summary>
    public DynamicSettings Update<T>(string key, T value)
    {
        var updated = new DynamicSettings(_settings);
        updated._settings[key] = JsonSerializer.SerializeToNode(value, JsonSerializerOptions.Web);
        return updated;
    }

    public JsonObject Serialize() => _settings.DeepClone().AsObject();
}
