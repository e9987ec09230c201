namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

/// <summary>
/// Describes a screenshot document by user, environment, time and sequence when user data is moved;
/// Create copies the values as given, nulls included.
/// </summary>
public class ScreenshotDocumentsResource
{
    public string? OpenIdConnectUserId { get; set; } = null!;
    public string? EnvironmentId { get; set; } = null!;
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    public static ScreenshotDocumentsResource Create(string? OpenIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence)
    {
            return new ScreenshotDocumentsResource
            {
                    OpenIdConnectUserId = OpenIdConnectUserId,
                    EnvironmentId = environmentId,
                    ScreenshotTime = screenshotTime,
                    Sequence = sequence
            };
    }
}
