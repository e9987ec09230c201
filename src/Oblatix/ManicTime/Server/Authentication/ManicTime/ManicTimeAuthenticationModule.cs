namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Names the log category of the data-protection key repository.
/// </summary>
public class ManicTimeAuthenticationModule;
