/*
 * The request body for saving a license: its type is "license" or "trial", and name and key are
 * used only for "license".
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicensePostViewModel
{
    public string LicenseType { get; set; } = null!;
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
}
