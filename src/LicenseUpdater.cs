/*
 * Checks a license key and stores it in the global client settings, and registers the license
 * services with Autofac. A partial key must first match a known license status. The formatted key
 * is then wrapped in a licensing DTO and merged into the Global settings under "licensing". The
 * change is committed through an updater scoped to global settings.
 */
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseUpdater(GlobalAppSettings appSettings, ClientSettingsProvider clientSettingsProvider)
{
    public async Task UpdateLicenseAsync(LicenseKey key,
        CancellationToken cancellationToken = default)
    {
        if (key.Kind == LicenseKeyKind.Partial)
        {
            // The prefix and suffix must resolve to a license status; a null result throws before
            // any settings are read or changed.
            var terms = clientSettingsProvider.GetLicenseStatus(key.Prefix, key.Suffix);
            if (terms == null)
            {
                throw new InvalidOperationException("Booting ManicTime client with unknown WebAppId");
            }
        }

        var licenseDto = new ClientSettingsLicensingDto()
        {
            License = key.Format()
        };

        ClientSettingsSaver.Prepare(licenseDto);

        using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        var current = updater.GetClientSettings();
        // The record copy replaces only Global, so every other part of the current client settings
        // is carried over unchanged.
        updater.SetClientSettings(current with
        {
            Global = new DynamicSettings(current.Global).Update("licensing", licenseDto).Serialize()
        });

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class AppServicesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Both services are registered as single instances, so each container shares one resolver
        // and one updater.
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<LicenseUpdater>().SingleInstance();
    }
}
