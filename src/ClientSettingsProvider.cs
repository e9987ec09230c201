/// <summary>
/// Looks up the terms of a licence from its name and key; null when the key is not accepted.
/// </summary>
internal interface ClientSettingsProvider
{
    LicenseTerms GetLicenseStatus(string serverId, string licenseKey);
}
