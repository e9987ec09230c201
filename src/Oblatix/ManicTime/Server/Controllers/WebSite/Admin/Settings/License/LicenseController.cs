/*
 * Serves the admin license settings under ui-api/license. It reads the current license, checks a
 * candidate name and key, and saves a new license or a switch to trial. Each action first checks
 * the EditSettings permission on the current authorization token. The two reads answer null or
 * LicenseCheckResult.Null when that permission is missing, while saving calls AssertAuthorized
 * instead.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ClientSettingsProvider _licenseDataProvider;
    private readonly LicenseResolver _licenseReader;
    private readonly LicenseUpdater _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// Three services are taken straight from the container and only the token accessor is
    /// injected; GetRequiredService throws if any of them is not registered.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ClientSettingsProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseUpdater>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
        {
            return null;
        }
        var licenseData = _licenseReader.Resolve();
        if (licenseData == null)
        {
            return null;
        }
        // A trial view carries only the type and the seat count, so name, key, expiry and hash
        // stay null.
        if (licenseData.LicenseType.Kind == LicenseKeyKind.Trial)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = licenseData.LicenseCheckInfo.SeatCount
            };
        }
        // The stored key's prefix and suffix are shown as name and key. The expiry date becomes a
        // DateTime at midnight, and the plan name is sent as LicenseKeyHash.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = licenseData.LicenseType.Prefix,
            LicenseKey = licenseData.LicenseType.Suffix,
            FreeUpgradeExpirationDate = licenseData.LicenseCheckInfo.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = licenseData.LicenseCheckInfo.SeatCount,
            LicenseKeyHash = licenseData.LicenseCheckInfo.PlanName
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
        {
            return LicenseCheckResult.Null;
        }
        try
        {
            // Both inputs are trimmed first, so " ABC " and "ABC" are checked the same; a null
            // input stays null.
            var licenseCheckInfo = _licenseDataProvider.GetLicenseStatus(licenseName?.Trim(), licenseKey?.Trim());
            // A missing status maps to InvalidLicenseKey. A built result carries the expiry date
            // at midnight, such as 2030-01-15 00:00, and the seat count, with no error message.
            return licenseCheckInfo == null
                ? LicenseCheckResult.InvalidLicenseKey
                : licenseCheckInfo.IsActive
                    ? LicenseCheckResult.Expired
                    : new LicenseCheckResult(null, licenseCheckInfo.ExpiryDate?.ToDateTime(TimeOnly.MinValue), licenseCheckInfo.SeatCount);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            // Only this exception becomes a result; any other exception from the status lookup
            // reaches the caller.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        LicenseKey licenseKey;
        // Only "license" and "trial" are acted on; any other type returns without saving and
        // without an error.
        switch (viewModel.LicenseType)
        {
            case "license":
                licenseKey = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                // Switching to trial is stored as the empty key.
                licenseKey = LicenseKey.Empty;
                break;
            default:
                return;
        }
        await _licenseWriter.UpdateLicenseAsync(licenseKey, cancellationToken);
    }
}
