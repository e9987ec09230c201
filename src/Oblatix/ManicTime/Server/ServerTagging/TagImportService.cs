using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// Appends copies of the source's tags, each set to <paramref name="mode"/>, to the target and
    /// saves it. The target is read again by its key, so changes stored since the caller read it
    /// are kept; a target that no longer exists gives NotFoundException.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"Timeline {target.TimelineKey} not found!");
        var imported = source.Tags.Select(t => t with { Mode = mode });
        await timelineService.SaveTimelineAsync(current with { Tags = [.. current.Tags, .. imported] }, cancellationToken).ConfigureAwait(false);
    }
}
