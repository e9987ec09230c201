namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// How an imported tag is kept on its new timeline. Fixed tags keep the source's times and names as
/// they were at the import.
/// </summary>
public enum TagMode
{
    Fixed
}
