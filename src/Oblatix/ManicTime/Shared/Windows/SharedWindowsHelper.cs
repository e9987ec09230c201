using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain of the account the server runs as: the machine's domain for
    /// a service account on a domain-joined machine, the machine name for a local account.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
