/*
 * A plain data object describing one timeline for the admin settings pages. It carries the
 * timeline's identity, schema, version and last update, an optional owner and device name, and
 * flags for whether it may be deleted or merged.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public string? Username { get; set; }
    public string TimelineKey { get; set; } = null!;
    public string SchemaName { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string Version { get; set; } = null!;
    public string? DeviceDisplayName { get; set; }
    public bool CanDelete { get; set; }
    public bool CanMerge { get; set; }
}
