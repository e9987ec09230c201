/*
 * A stored timeline: its key, owner, schema name and tags over time.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public record Timeline(string TimelineKey, int OwnerId, string? Username, string SchemaName, TimelineTag[] Tags);
