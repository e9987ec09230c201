/*
 * Resolves Windows accounts by name or SID into WindowsUser objects and reads display name and
 * email from the local machine or the domain. Both lookups end in FindByIdentityReference, which
 * passes this finder's GetUserDetailsAsync to each WindowsUser so details load later on request.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder {
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username) {

        var usernameWithDomain = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        var account = new NTAccount(usernameWithDomain);
        try {
            return this.FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
        } catch(System.SystemException) {
            // Probably user not exists
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier) {
        // A malformed SID string throws from the SecurityIdentifier constructor; only a
        // well-formed SID that maps to no account returns null.
        return this.FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public string? TryGetUserFullName(ServerUser user) => this.GetUserDetailsAsync(user.UserKey, CancellationToken.None).GetAwaiter().GetResult()?.Name;

    [SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken) {

        return Task.Run(() => {
            UserDetails? userDetails = null;

            try {
                // The machine context is tried before the domain, and the first context that
                // yields a non-null name wins.
                var contextTypes = new[] {ContextType.Machine, ContextType.Domain};
                foreach (var contextType in contextTypes) {
                    cancellationToken.ThrowIfCancellationRequested();
                    userDetails = this.GetUserDetails(securityIdentifier, contextType);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (userDetails?.Name != null) return userDetails;
                }
            } catch(Exception exception) {
                ApplicationLog.WriteError(exception);
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType) {
        try {
            using var principalContext = new PrincipalContext(contextType);

            using var user = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
            if (user != null) {
                // Falls back to the principal's Name when DisplayName is null; the email may still
                // be null.
                return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
            }
        } catch(Exception exception) {
            ApplicationLog.WriteError(exception);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference) {
        try {
            var account = identityReference.Translate(typeof(NTAccount));
            return new WindowsUser(identityReference.ToString(), account.Value, this.GetUserDetailsAsync);
        } catch(IdentityNotMappedException) {
            return null;
        }
    }
}
