using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// One custom work-time rule; the fields other than <see cref="LimitToUsers"/> are kept as stored.
/// </summary>
public class CustomWorkTime
{
    public int[] LimitToUsers { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? OtherFields { get; set; }
}
