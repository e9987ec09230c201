internal static class ClientSettingsSaver
{
    /// <summary>
    /// Readies the licensing section for storage: a blank licence is stored as none.
    /// </summary>
    public static void Prepare(ClientSettingsLicensingDto? licensing) => ClearBlankLicense(licensing);

    /// <summary>
    /// Takes the licensing section back after reading: a blank licence is read as none.
    /// </summary>
    public static void yol(ClientSettingsLicensingDto? licensing) => ClearBlankLicense(licensing);

    /// <summary>
    /// With hidePassword the client password is removed from the content (in place), so the admin
    /// view never receives it; without it the content stays as stored.
    /// </summary>
    public static void PrepareDeploymentContent(DeploymentFileDto? content, bool hidePassword)
    {
        if (hidePassword && content?.Server != null)
        {
            content.Server.Password = null;
        }
    }

    private static void ClearBlankLicense(ClientSettingsLicensingDto? licensing)
    {
        if (licensing != null && string.IsNullOrWhiteSpace(licensing.License))
        {
            licensing.License = null;
        }
    }
}
