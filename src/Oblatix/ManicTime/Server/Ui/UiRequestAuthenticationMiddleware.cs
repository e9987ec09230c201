using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Authenticates every request by HTTP Basic credentials of an unlocked ManicTime user and runs the
/// rest of the pipeline inside that user's context; any other request gets 401.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    /// <summary>
    /// Matched case-insensitively against the header. Also used as the identity's authentication
    /// type and in the challenge.
    /// </summary>
    private const string Scheme = "Basic";

    public async Task InvokeAsync(HttpContext context)
    {
        var services = context.RequestServices;
        var cancellationToken = context.RequestAborted;

        // A missing, malformed or wrong header and a failed password all end here. The rest of the
        // pipeline never runs.
        var user = await AuthenticateAsync(context.Request, services, cancellationToken).ConfigureAwait(false);
        if (user == null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            // The Basic challenge makes browsers ask the user for credentials.
            context.Response.Headers.WWWAuthenticate = $"{Scheme} realm=\"ManicTime\"";
            return;
        }

        var token = new AuthorizationToken(await GetOperationsAsync(user, services, cancellationToken).ConfigureAwait(false));
        context.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)],
            Scheme));

        // The user context lives only while next runs. It is disposed when the rest of the
        // pipeline completes.
        using (services.GetRequiredService<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
        {
            await next(context).ConfigureAwait(false);
        }
    }

    private static async Task<ServerUser?> AuthenticateAsync(HttpRequest request, IServiceProvider services, CancellationToken cancellationToken)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) ||
            !Scheme.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) ||
            header.Parameter == null)
        {
            return null;
        }

        // Decoded Base64 is never longer than its text, so a buffer the length of the parameter
        // always fits. Invalid Base64 gives null.
        var bytes = new byte[header.Parameter.Length];
        if (!Convert.TryFromBase64String(header.Parameter, bytes, out var length))
        {
            return null;
        }

        // "username:password"; the password may itself contain colons.
        var credentials = Encoding.UTF8.GetString(bytes, 0, length).Split(':', 2);
        if (credentials.Length != 2)
        {
            return null;
        }

        var userDatabase = services.GetRequiredService<IUserDatabase>();
        // The name is lowercased before lookup, so "Bob" and "bob" find the same key.
        var matchingUsers = await userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(UserType.ManicTime, credentials[0].ToLower()),
            cancellationToken).ConfigureAwait(false);
        // Accounts with a lock secret are skipped. Two unlocked matches make SingleOrDefault
        // throw.
        var user = matchingUsers.SingleOrDefault(a => a.LockSecret == null);
        // An account with no stored password can never sign in here.
        if (user?.Password == null)
        {
            return null;
        }

        return services.GetRequiredService<PasswordHasher>().VerifyPassword(user.Password, credentials[1]) ? user : null;
    }

    /// <summary>
    /// User 1 holds every operation; any other user those of the server roles that list it.
    /// </summary>
    private static async Task<IEnumerable<Operation>> GetOperationsAsync(ServerUser user, IServiceProvider services, CancellationToken cancellationToken)
    {
        if (user.UserId == 1)
        {
            return Enum.GetValues<Operation>();
        }

        var roles = await services.GetRequiredService<ServerRoleDatabase>().GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A user in several roles can get the same operation more than once.
        return roles.Where(r => r.UserIds.Contains(user.UserId)).SelectMany(r => r.Operations);
    }
}
