/*
 * Lets users authorized for EditScreenshotsSettings read and save the global screenshot settings.
 * GET reads a fresh snapshot from GlobalAppSettings and returns the full settings, or only the
 * enabled flag when authentication is OpenIdConnect. POST checks the authentication type against
 * the injected snapshot and ignores the request under OpenIdConnect. Otherwise it opens a
 * global-scope updater, applies the change and commits it.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

using Oblatix.ManicTime.Shared.Screenshots.Settings;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// POST reads the authentication type from this snapshot, while GET takes a fresh one from
    /// _globalAppSettings.
    /// </summary>
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings)
    {
        this._authorizationTokenAccessor = authorizationTokenAccessor;
        this._appSettingsSnapshot = appSettingsSnapshot;
        this._globalAppSettings = globalAppSettings;
    }

    [HttpGet("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var appSettingsSnapshot = this._globalAppSettings.GetSnapshot();
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotsSettings = appSettingsSnapshot.GetScreenshotsSettings();
        // Under OpenIdConnect only Enabled is filled, so Dir and KeepDays come back null.
        if (appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel() { Enabled = screenshotsSettings.Enabled };
        }

        return new ScreenshotsSettingsViewModel()
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = screenshotsSettings.KeepDays,
            Dir = screenshotsSettings.Dir,
        };
    }

    [HttpPost("")]
    public async Task SaveScreenshotsSettings(
        bool screenshotsEnabled,
        string path,
        bool isPathDefault,
        int? daysLimitValue)
    {
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Under OpenIdConnect the call returns without saving, but only after the authorization
        // check has passed.
        if (this._appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
        {
            return;
        }

        if (screenshotsEnabled)
        {
            using var updater = await this._globalAppSettings.GetUpdaterForGlobalScopeAsync();
            // Enabling replaces the whole settings object. When isPathDefault is true the path is
            // stored as null whatever was sent, and a null daysLimitValue is passed through as is.
            updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
            await updater.CommitAsync();
        }
        else
        {
            using var updater = await this._globalAppSettings.GetUpdaterForGlobalScopeAsync();
            // Disabling changes only the enabled flag, so the stored directory and day limit stay
            // as they were.
            updater.SetScreenshotsEnabled(screenshotsEnabled);
            await updater.CommitAsync();
        }
    }
}
