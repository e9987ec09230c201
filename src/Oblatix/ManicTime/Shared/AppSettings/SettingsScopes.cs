namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopes
{
    public static SettingsScope Global { get; } = new("Global", "");

    public static SettingsScope User(int id) => new("User", id.ToString());
}
