/// <summary>
/// Returns one constant license string on every GetLicense call.
/// </summary>
internal class DefaultLicenseSource
{
    public string GetLicense()
    {
        return "LICENSE_KEY_PLACEHOLDER";
    }
}
