using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsUpdaterExtensions
{
    public static void SetClientSettings(this GlobalAppSettingsUpdater updater, StoredClientSettings clientSettings) =>
        updater.Set("ClientSettings", clientSettings);

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Set("Screenshots", settings);

    /// <summary>
    /// Changes only <see cref="ScreenshotsSettings.Enabled"/>; the folder and day limit stay as they are.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Set("Screenshots", (updater.Get<ScreenshotsSettings?>("Screenshots") ?? new ScreenshotsSettings()) with { Enabled = enabled });

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime) =>
        updater.Set("WorkTimeCustomWorkTime", customWorkTime);

    /// <summary>
    /// Removes the deleted user's entries (objects with that "UserId") from the global "EmailReports"
    /// list, so no report is sent for, or to, a user that no longer exists.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this GlobalAppSettingsUpdater updater, int userId, ILogger<UserService> logger, TimeProvider timeProvider)
    {
        if (updater.Document(SettingsScopes.Global)["EmailReports"] is not JsonArray reports)
            return;

        var garbage = reports.Where(report => report?["UserId"]?.GetValue<int>() == userId).ToArray();
        if (garbage.Length == 0)
            return;

        foreach (var report in garbage)
            reports.Remove(report);
        updater.MarkChanged(SettingsScopes.Global);
        logger.LogInformation("Removed {Count} e-mail reports of deleted user {UserId} at {Time}", garbage.Length, userId, timeProvider.GetUtcNow());
    }
}
