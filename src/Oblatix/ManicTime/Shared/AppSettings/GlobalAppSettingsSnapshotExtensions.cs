using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsSnapshotExtensions
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// The stored value of a root key, else the configuration's value of the same key (a section is
    /// bound as an object), else the type's default.
    /// </summary>
    public static T Get<T>(this IGlobalAppSettingsSnapshot snapshot, string key)
    {
        var stored = snapshot.GetStored(key);
        if (stored != null)
            return stored.Deserialize<T>(JsonOptions)!;

        var fallback = snapshot.GetFallback(key);
        return fallback == null ? default! : fallback.Get<T>()!;
    }

    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("DataDir");

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("MultitenancyEnabled");

    /// <summary>
    /// The screenshots settings with <see cref="ScreenshotsSettings.Dir"/> set to the effective folder:
    /// the stored one, or &lt;DataDir&gt;/Screenshots when none is stored.
    /// </summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        var settings = snapshot.Get<ScreenshotsSettings?>("Screenshots") ?? new ScreenshotsSettings();
        return settings with { Dir = settings.Dir ?? Path.Combine(snapshot.DataDir(), "Screenshots") };
    }

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto?>("DeploymentContent");

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<List<CustomWorkTime>?>("WorkTimeCustomWorkTime") ?? [];
}
