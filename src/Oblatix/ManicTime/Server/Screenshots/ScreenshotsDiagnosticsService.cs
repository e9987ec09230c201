namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    /// <summary>
    /// Deletes the user's folder &lt;screenshots folder&gt;/&lt;userId&gt; with everything in it.
    /// </summary>
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(globalAppSettings.GetSnapshot().GetScreenshotsSettings().Dir!, userId);
        return Task.Run(() =>
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }, cancellationToken);
    }
}
