namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// An activity of a legacy timeline. TextData is its text data XML; GroupId and GroupListId, when
/// set, are the ids of its group and group list.
/// </summary>
public class ActivityResource
{
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public string TextData { get; set; } = null!;
    public string? DisplayName { get; set; }
    public string? GroupId { get; set; }
    public string? GroupListId { get; set; }
    public bool IsActive { get; set; }
}
