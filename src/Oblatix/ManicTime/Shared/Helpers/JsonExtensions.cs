using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class JsonExtensions
{
    /// <summary>
    /// Serializes the value as its runtime type, on one line.
    /// </summary>
    public static string ToJson(this object value) => JsonSerializer.Serialize(value, value.GetType());
}
