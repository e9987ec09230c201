using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    /// <summary>
    /// Web defaults (camelCase names) on one line.
    /// </summary>
    public static JsonSerializerOptions DefaultNotIndented { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
