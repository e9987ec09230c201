using Oblatix.ManicTime.Shared.Tagging;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// One tag of a timeline over a time interval. Mode is null for a tag recorded on its own timeline
/// and set for a tag imported from another one.
/// </summary>
public record TimelineTag(DateTimeOffset StartTime, DateTimeOffset EndTime, string Name, TagMode? Mode);
