/*
 * Keeps timelines in the "Timelines" table of the JSON file store and matches them by key. Reads
 * load the whole table and filter it in memory. Save and delete go through the store's
 * UpdateAsync, whose callback changes the loaded list. Delete uses the count its callback returns,
 * so it logs only when something was removed.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Timelines;

public class TimelineService(JsonFileStore store, ILogger<TimelineService> logger) : ITimelineService
{
    private const string Table = "Timelines";

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        var timelines = await store.ReadAsync<Timeline>(Table, cancellationToken).ConfigureAwait(false);
        // String equality here is ordinal and case-sensitive, and the first match wins; no match
        // gives null.
        return timelines.FirstOrDefault(t => t.TimelineKey == timelineKey);
    }

    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        return await store.ReadAsync<Timeline>(Table, cancellationToken).ConfigureAwait(false);
    }

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        return store.UpdateAsync<Timeline, bool>(Table, timelines =>
        {
            // Entries are matched by key alone, and the other fields of the given timeline are not
            // compared.
            timelines.ReplaceOrAdd(timeline, t => t.TimelineKey == timeline.TimelineKey);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Removes the timeline and logs the reason and the system environment (when given) it was
    /// deleted for; an unknown key changes nothing.
    /// </summary>
    public async Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment, CancellationToken cancellationToken)
    {
        // RemoveAll returns how many entries it dropped: 0 for an unknown key, and more than 1 if
        // a key was ever stored twice.
        var removed = await store.UpdateAsync<Timeline, int>(Table, timelines => timelines.RemoveAll(t => t.TimelineKey == timelineKey), cancellationToken).ConfigureAwait(false);
        // The log is written after the update returns, and only when the count is nonzero.
        if (removed > 0)
        {
            logger.LogInformation("Timeline {TimelineKey} deleted: {Reason} (environment: {SystemEnvironment})", timelineKey, reason, systemEnvironment);
        }
    }
}
