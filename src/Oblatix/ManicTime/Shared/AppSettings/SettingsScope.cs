namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Names one settings document, e.g. ("Global", "") or ("User", "7").
/// </summary>
public record SettingsScope(string Name, string Id);
