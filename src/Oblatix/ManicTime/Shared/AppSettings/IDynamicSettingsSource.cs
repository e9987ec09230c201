namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Marks a place settings documents come from (the data folder's settings files).
/// </summary>
public interface IDynamicSettingsSource
{
}
