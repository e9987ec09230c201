/*
 * Gets the allowed operations for one user by calling the batch overload with a one-element array;
 * Single throws unless the returned dictionary has exactly one entry.
 */
using System.Security.Authentication;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions {
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default) {
        var allowedOperationsDictionary = await userService.GetAllowedOperationsAsync(new[]{user}, currentUserId, cancellationToken).ConfigureAwait(false);
        return allowedOperationsDictionary.Single().Value;
    }
}
