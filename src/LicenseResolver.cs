/// <summary>
/// Reads the licensing section of the global-scope client settings, parses its license string into
/// a LicenseKey and asks ClientSettingsProvider for the matching terms. A missing settings object,
/// a missing licensing section or a blank license gives null. A kind-zero key returns
/// LicenseInfo.rqv without calling the provider. GetRestrictionsOrNull only forwards to Resolve.
/// </summary>
internal class LicenseResolver
{
    private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings;
    private readonly ClientSettingsProvider clientSettingsProvider;
    public LicenseResolver(Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings, ClientSettingsProvider clientSettingsProvider)
    {
        this.globalAppSettings = globalAppSettings;
        this.clientSettingsProvider = clientSettingsProvider;
    }

    public LicenseInfo Resolve()
    {
        Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsDto clientSettings = Oblatix.ManicTime.Server.GlobalAppSettingsExtensions.GetClientSettings(this.globalAppSettings.GetSnapshotForGlobalScope((System.Func<System.ValueTuple<Oblatix.ManicTime.Shared.AppSettings.IDynamicSettingsSource, System.Collections.Generic.IReadOnlyDictionary<Oblatix.ManicTime.Shared.AppSettings.SettingsScope, Oblatix.ManicTime.Shared.DynamicSettings>>[], System.Collections.Generic.IReadOnlyDictionary<Oblatix.ManicTime.Shared.AppSettings.SettingsScope, Oblatix.ManicTime.Shared.DynamicSettings>[]>)null, IntConstants.ywt(0) != 0)).DeserializeGlobal();
        Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsLicensingDto licensingValue;
        // Settings may deserialize to null; licensing then becomes null too.
        if ((clientSettings == null ? 0 : 1) == 0)
        {
            licensingValue = null;
        }
        else
        {
            licensingValue = clientSettings.Licensing;
        }

        Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsLicensingDto licensing = licensingValue;
        // This call gets the licensing section, possibly null, before the key is parsed.
        ClientSettingsSaver.yol(licensing);
        // A null section passes null to Parse, which returns null and ends at the hasKey check.
        LicenseKey licenseKey = LicenseKey.Parse((licensing == null ? 0 : 1) != 0 ? licensing.License : null);
        int hasKey;
        if (licenseKey == (LicenseKey)null)
        {
            hasKey = 0;
        }
        else
        {
            hasKey = 1;
        }

        if (hasKey == 0)
        {
            return null;
        }

        if (((int)licenseKey.Kind == 0 ? 0 : 1) == 0)
        {
            return LicenseInfo.rqv;
        }

        // Prefix and Suffix arrive trimmed by LicenseKey; a null result from the provider makes
        // Resolve return null.
        LicenseTerms terms = this.clientSettingsProvider.GetLicenseStatus(licenseKey.Prefix, licenseKey.Suffix);
        int hasTerms;
        if (terms == (LicenseTerms)null)
        {
            hasTerms = 0;
        }
        else
        {
            hasTerms = 1;
        }

        if (hasTerms == 0)
        {
            return null;
        }

        return new LicenseInfo(licenseKey, terms);
    }

    public LicenseInfo GetRestrictionsOrNull() => Resolve();
}
