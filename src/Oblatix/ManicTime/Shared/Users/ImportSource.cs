namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// How a user came to be: created on its first sign-in, created as a ManicTime user, or imported
/// from Windows.
/// </summary>
public enum ImportSource
{
    None,
    ManicTime,
    Windows,
}
