namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// <see cref="Dir"/> null means the default folder; <see cref="KeepDays"/> null keeps screenshots for
/// ever. The defaults let a configuration section that names only some of the values be bound.
/// </summary>
public record ScreenshotsSettings(
    bool Enabled = false,
    string? Dir = null,
    string? StorageConnectionString = null,
    int? KeepDays = null,
    bool Configured = false);
