using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    /// <summary>
    /// The user's name from the directory, or null when it cannot be read.
    /// </summary>
    string? TryGetUserFullName(ServerUser user);
}
