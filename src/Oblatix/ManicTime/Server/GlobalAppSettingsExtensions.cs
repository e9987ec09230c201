/*
 * Typed readers of global settings; a null ClientSettings value gives StoredClientSettings with
 * Global null.
 */
namespace Oblatix.ManicTime.Server;

public static class GlobalAppSettingsExtensions
{
    public static StoredClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<StoredClientSettings?>("ClientSettings") ?? new StoredClientSettings(Global: null);

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("AuthenticationType");
}
