/*
 * Represents a Windows account keyed by its security identifier, with an optional callback that
 * loads display name and email on request, bounded by a timeout.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource {
    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;

    public string UserType => "Windows";

    public string UserKey { get; }
    public string Username { get; }
    /// <summary>
    /// Sid is the UserKey itself, so both always return the same string.
    /// </summary>
    public string? Sid => this.UserKey;

    public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null) {
        this.UserKey = securityId;
        this.Username = username;
        this._getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null) {

        if (windowsIdentity == null) {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        // An anonymous identity has no User SID, so there is no key to build from.
        if (windowsIdentity.User == null) {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) {
        // Without a callback no details can be loaded, so the result is null rather than an error.
        if (this._getUserDetailsBySidAsync == null) return null;

        // The linked token fires when the caller cancels or the timeout elapses; the source is
        // disposed only after the awaited callback finishes.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cancellationTokenSource.CancelAfter(timeout);
        return await this._getUserDetailsBySidAsync(this.UserKey, cancellationTokenSource.Token);
    }
}
