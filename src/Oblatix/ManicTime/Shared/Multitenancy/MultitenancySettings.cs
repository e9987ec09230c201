namespace Oblatix.ManicTime.Shared.Multitenancy;

public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();
}
