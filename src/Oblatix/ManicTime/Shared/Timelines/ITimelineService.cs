namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>Adds the timeline, or replaces the stored one with the same key.</summary>
    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    /// <summary>Removes the timeline; an unknown key changes nothing.</summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment, CancellationToken cancellationToken);
}
