/*
 * The response shape for the current license. For a trial only the type and quantity are filled,
 * and the other fields stay null.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseViewModel
{
    public string LicenseType { get; set; } = null!;
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; }
}
