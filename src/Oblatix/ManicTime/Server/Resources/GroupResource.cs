namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A group of a legacy timeline. TextData is its text data XML; FolderId, when set, is the id of
/// its folder.
/// </summary>
public class GroupResource
{
    public string TextData { get; set; } = null!;
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public bool SkipColor { get; set; }
    public string? Icon16 { get; set; }
    public string? Icon32 { get; set; }
    public string? FolderId { get; set; }
    public string? DisplayKey { get; set; }
}
