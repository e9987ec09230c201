using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    /// <summary>The schema name of a server tag timeline.</summary>
    public const string SchemaName = "ManicTime/ServerTags";

    /// <summary>The owner's timeline with the server tag schema, or null when the owner has none.</summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == SchemaName);
    }
}
