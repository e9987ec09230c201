/*
 * Merges a timeline into its owner's server tag timeline and then deletes the source. The caller
 * needs EditTimelines, and three conditions are checked before anything changes: the source must
 * exist, its owner must have a server tag timeline, and the two must differ. If any check fails,
 * an exception is thrown. The tag import runs under an update lock on the target. The delete then
 * runs under a separate lock on the source, and each lock request waits up to ten seconds.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
        if (sourceTimeline == null)
        {
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }
        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }
        // Merging the server tag timeline into itself would import its own tags and then delete
        // it, so matching keys are refused.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }
        // The target lock is released before the source lock is taken, so the two are never held
        // together. If the import throws, the source is kept.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Fixed, cancellationToken).ConfigureAwait(false);
        }
        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // Deletion runs only after a finished import. A failure or lock timeout here leaves
            // the tags copied and the source still present.
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey,
                "Merged into server tag timeline",
                systemEnvironment: null,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
