/*
 * Checks who gets past the server's sign-in and operation checks, over HTTP through ServerFactory.
 * AddUserAsync creates users locked and then unlocks them with a shared password. Roles are saved
 * straight into ServerRoleDatabase, and RefusedAsync recognises a refused request. A snapshot of
 * the data directory taken with Stored shows that refused requests wrote nothing. The last test
 * adds an MVC action filter to see which user a request runs as, and checks that user contexts
 * nest and come back on dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class SecurityTests
{
    /// <summary>
    /// Every added user gets this password, and every client signs in with it.
    /// </summary>
    private const string Password = "User-Password-1";
    private const string Check = "/ui-api/license/check?licenseName=a&licenseKey=b";
    /// <summary>
    /// This is the check answer with every field null, compared as exact text, so field order and
    /// spacing matter.
    /// </summary>
    private const string NullCheck = "{\"errorMessage\":null,\"freeUpgradeExpirationDate\":null,\"quantity\":null}";

    [Fact]
    public async Task OnlyAnUnlockedManicTimeUserWithItsPasswordGetsIn()
    {
        using var factory = new ServerFactory();
        var users = factory.Resolve<UserService>();
        await users.CreateUserAsync(users.CreateUserSource("locked@example.com", lockSecret: "lock"));
        await AddUserAsync(factory, "user@example.com");

        // No credentials, a wrong password, and a user never unlocked and so without a password
        // all answer Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, await LicenseStatusAsync(factory.CreateClient()));
        Assert.Equal(HttpStatusCode.Unauthorized, await LicenseStatusAsync(factory.CreateClient(ServerFactory.AdminName, "wrong")));
        Assert.Equal(HttpStatusCode.Unauthorized, await LicenseStatusAsync(factory.CreateClient("locked@example.com", Password)));
        // The username matches regardless of case; NoContent means the user signed in and no
        // licence is stored.
        Assert.Equal(HttpStatusCode.NoContent, await LicenseStatusAsync(factory.CreateClient("USER@example.com", Password)));

        // Locking with a new secret shuts out the same password that worked above.
        await users.LockUserAsync(users.CreateUserSource("user@example.com", lockSecret: "again"), CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, await LicenseStatusAsync(factory.CreateClient("user@example.com", Password)));
    }

    [Fact]
    public async Task TheAdministratorReachesEveryAdminEndpoint()
    {
        using var factory = new ServerFactory();
        var admin = factory.CreateAdminClient();

        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("/ui-api/license")).StatusCode);
        // Past the authorization check the stand-ins cannot verify the key; only the refusal is all-null.
        Assert.NotEqual(NullCheck, await (await admin.GetAsync(Check)).Content.ReadAsStringAsync());
        // Screenshots default to a Screenshots folder under the factory's data directory.
        Assert.Contains($"\"dir\":\"{Path.Combine(factory.DataDir, "Screenshots")}\"", await admin.GetStringAsync("/ui-api/screenshotsSettings"));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("/ui-api/setup")).StatusCode);
        var setup = await admin.PostAsync("/ui-api/setup", null);
        Assert.Equal("attachment", setup.Content.Headers.ContentDisposition?.DispositionType);
        Assert.Contains("\"_override\": \"forbid\"", await setup.Content.ReadAsStringAsync());
        // checkUser answers the JSON string Valid for the administrator's own name.
        Assert.Equal("\"Valid\"", await admin.GetStringAsync("/ui-api/setup/checkUser?clientUsername=" + ServerFactory.AdminName));
    }

    [Fact]
    public async Task AUserWithoutARoleIsRefusedUntilARoleListingItGrantsTheOperation()
    {
        using var factory = new ServerFactory();
        var user = await AddUserAsync(factory, "user@example.com");
        var client = factory.CreateClient("user@example.com", Password);

        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);
        // Without the operation, the check still succeeds but answers all nulls.
        Assert.Equal(NullCheck, await client.GetStringAsync(Check));
        // A snapshot of every stored file, used to show that the refused requests below changed
        // nothing.
        var stored = Stored(factory.DataDir);
        await RefusedAsync(client.GetAsync("/ui-api/screenshotsSettings"));
        await RefusedAsync(client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true", null));
        await RefusedAsync(client.GetAsync("/ui-api/setup"));
        await RefusedAsync(client.GetAsync("/ui-api/setup/checkUser?clientUsername=user@example.com"));
        await RefusedAsync(client.PostAsync("/ui-api/setup", null));
        await RefusedAsync(client.PostAsync("/ui-api/license", JsonContent.Create(new { licenseType = "trial" })));
        Assert.Equal(stored, Stored(factory.DataDir));

        // Operations are the union of the roles listing the user, read again on every request.
        var roles = factory.Resolve<ServerRoleDatabase>();
        // Each role saved with id 0 gets the next id, so these three become 1, 2 and 3, as the
        // last assert confirms.
        await roles.SaveAsync(new ServerRole(0, "Setup", [user.UserId], [Operation.CreateSetup]), CancellationToken.None);
        await roles.SaveAsync(new ServerRole(0, "Screenshots", [1, user.UserId], [Operation.EditScreenshotsSettings]), CancellationToken.None);
        // Only user 1 holds EditSettings, so the licence check below still answers this user with
        // nulls.
        await roles.SaveAsync(new ServerRole(0, "Settings", [1], [Operation.EditSettings]), CancellationToken.None);
        // Setup comes from the first role, and screenshots editing from the second.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true", null)).StatusCode);
        Assert.Contains("\"enabled\":true", await client.GetStringAsync("/ui-api/screenshotsSettings"));
        Assert.Equal(NullCheck, await client.GetStringAsync(Check));

        // Saving id 2 replaces the Screenshots role with one that lists only user 1, which takes
        // that operation from this user on the next request.
        await roles.SaveAsync(new ServerRole(2, "Screenshots", [1], [Operation.EditScreenshotsSettings]), CancellationToken.None);
        await RefusedAsync(client.GetAsync("/ui-api/screenshotsSettings"));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/ui-api/setup", null)).StatusCode);
        await roles.RemoveUserFromAllServerRolesAsync(user.UserId, CancellationToken.None);
        await RefusedAsync(client.PostAsync("/ui-api/setup", null));
        // Taking the user out of every role leaves the roles themselves in place, and saving id 2
        // updated a role rather than adding one.
        Assert.Equal([1, 2, 3], (await roles.GetAllAsync(CancellationToken.None)).Select(r => r.Id));
    }

    [Fact]
    public async Task InsideARequestTheCallerIsTheUserAndThePreviousContextComesBack()
    {
        var seen = new List<int>();
        using var factory = new ServerFactory();
        // Probe is added as a global MVC filter on a derived factory, so every action records the
        // user id it sees.
        using var probed = factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
            services.Configure<MvcOptions>(options => options.Filters.Add(new Probe(seen)))));
        var accessor = probed.Services.GetRequiredService<IUserAccessor>();
        var tokens = probed.Services.GetRequiredService<IAuthorizationTokenAccessor>();
        var scopes = probed.Services.GetRequiredService<IUserContextScopeFactory>();
        // Each call opens a user context with the given operations and that user's settings scope;
        // disposing it restores what was open before.
        IDisposable RunAs(ServerUser user, params Operation[] operations) =>
            scopes.Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(user.UserId)));
        // The factory starts with exactly one user, the administrator.
        var admin = (await probed.Services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single();
        var users = probed.Services.GetRequiredService<UserService>();
        // This user is created but never unlocked; it serves only as the context the test runs in.
        var other = await users.CreateUserAsync(users.CreateUserSource("other@example.com", lockSecret: "lock"));
        var client = probed.CreateClient();
        // The Basic credentials are the administrator's name and password joined by a colon, UTF-8
        // encoded, then Base64.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ServerFactory.AdminName}:{ServerFactory.AdminPassword}")));

        // Outside any context, reading the user throws, and the token grants nothing.
        Assert.Throws<InvalidOperationException>(() => accessor.User);
        Assert.False(tokens.Token.IsAuthorized(Operation.EditScreenshotsSettings));
        using (RunAs(other))
        {
            using (RunAs(admin, Operation.EditScreenshotsSettings))
            {
                Assert.Equal(1, accessor.User.UserId);
                Assert.True(tokens.Token.IsAuthorized(Operation.EditScreenshotsSettings));
            }

            // Disposing the inner context brings the outer one back.
            Assert.Equal(other.UserId, accessor.User.UserId);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/ui-api/screenshotsSettings")).StatusCode);
            // The request ran as the administrator named in its credentials, not as the context
            // the test had open.
            Assert.Equal([1], seen);
            Assert.Equal(other.UserId, accessor.User.UserId);
            // After the request, the test's context and its empty operations are back.
            Assert.False(tokens.Token.IsAuthorized(Operation.EditScreenshotsSettings));
        }

        Assert.Throws<InvalidOperationException>(() => accessor.User);
    }

    /// <summary>
    /// The user is created locked and then unlocked with the shared password; the stored user is
    /// returned, so callers get the UserId that roles list.
    /// </summary>
    private static async Task<ServerUser> AddUserAsync(ServerFactory factory, string name)
    {
        var users = factory.Resolve<UserService>();
        await users.CreateUserAsync(users.CreateUserSource(name, lockSecret: "lock"));
        return (await users.UnlockUserAsync(users.CreateUserSource(name, password: Password, token: "t", cookieSecret: "c", lockSecret: "lock"),
            CancellationToken.None))!;
    }

    private static async Task<HttpStatusCode> LicenseStatusAsync(HttpClient client) => (await client.GetAsync("/ui-api/license")).StatusCode;

    /// <summary>
    /// A refusal is any non-success status whose body names UnauthorizedAccessException.
    /// </summary>
    private static async Task RefusedAsync(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.False(response.IsSuccessStatusCode);
        Assert.Contains(nameof(UnauthorizedAccessException), await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each file's path is followed by its contents, in path order, so two snapshots are equal only
    /// if no file was added, removed or changed.
    /// </summary>
    private static string Stored(string dir) => string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
        .Order().Select(file => file + File.ReadAllText(file)));

    /// <summary>
    /// Runs before each action and records the user id that the request's own services see.
    /// </summary>
    private sealed class Probe(List<int> seen) : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context) =>
            seen.Add(context.HttpContext.RequestServices.GetRequiredService<IUserAccessor>().User.UserId);

        public void OnActionExecuted(ActionExecutedContext context) { }
    }
}
