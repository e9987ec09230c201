/*
 * Exercises the settings endpoints and the settings store by running the whole server over HTTP in
 * a fresh data folder per test. The screenshot, setup and checkUser routes are called as the
 * administrator or as a plain user, and the results are checked both in the JSON replies and in
 * GlobalAppSettings snapshots. StoreAsync writes straight into the global settings document, so a
 * test can set state, such as the authentication type, that the HTTP API does not offer.
 * Persistence is checked by opening a second ServerFactory on the same DataDir; that factory does
 * not own the folder, so only the first one deletes it.
 */
using System.Net;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Xunit;

namespace Server.Tests;

public class SettingsTests
{
    private const string Screenshots = "/ui-api/screenshotsSettings";

    /// <summary>
    /// Commits a single key into the global scope. Disposing an updater without committing discards
    /// its changes, which is why CommitAsync must run before the using block ends.
    /// </summary>
    private static async Task StoreAsync<T>(ServerFactory factory, string key, T value)
    {
        using var updater = await factory.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so a refused or failing GET fails the test
    /// here rather than yielding an empty document.
    /// </summary>
    private static async Task<JsonNode> GetJsonAsync(HttpClient client, string url) =>
        JsonNode.Parse(await client.GetStringAsync(url))!;

    /// <summary>
    /// Every form field is sent as a string: bools become "True" or "False", and a missing day
    /// limit is sent as an empty value rather than being left out.
    /// </summary>
    private static Task<HttpResponseMessage> PostScreenshotsAsync(HttpClient client, bool enabled, string path, bool isPathDefault, int? days) =>
        client.PostAsync(Screenshots, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["screenshotsEnabled"] = enabled.ToString(),
            ["path"] = path,
            ["isPathDefault"] = isPathDefault.ToString(),
            ["daysLimitValue"] = days?.ToString() ?? "",
        }));

    /// <summary>
    /// The nullable casts return null both for a JSON null and for a missing property, so a null
    /// expectation accepts either shape of reply.
    /// </summary>
    private static void AssertView(JsonNode view, bool enabled, string? dir, int? keepDays)
    {
        Assert.Equal(enabled, (bool)view["enabled"]!);
        Assert.Equal(dir, (string?)view["dir"]);
        Assert.Equal(keepDays, (int?)view["keepDays"]);
    }

    [Fact]
    public async Task ScreenshotsSettingsAreStoredSwitchedOffAndSurviveRestart()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateAdminClient();
        // With nothing stored, the view reports the Screenshots folder inside the data folder as
        // the default location.
        var defaultDir = Path.Combine(factory.DataDir, "Screenshots");
        var dir = Path.Combine(factory.DataDir, "Shots");
        AssertView(await GetJsonAsync(client, Screenshots), false, defaultDir, null);

        (await PostScreenshotsAsync(client, true, dir, true, null)).EnsureSuccessStatusCode();
        // When isPathDefault is true, the posted folder is ignored and the view still shows the
        // default folder.
        AssertView(await GetJsonAsync(client, Screenshots), true, defaultDir, null);

        (await PostScreenshotsAsync(client, true, dir, false, 30)).EnsureSuccessStatusCode();
        AssertView(await GetJsonAsync(client, Screenshots), true, dir, 30);

        // false only switches off: the folder and day limit stay.
        (await PostScreenshotsAsync(client, false, "", true, null)).EnsureSuccessStatusCode();
        AssertView(await GetJsonAsync(client, Screenshots), false, dir, 30);

        // The second factory reads the same data folder, so the values it reports can only have
        // come from what the first server persisted.
        using var restarted = new ServerFactory(factory.DataDir);
        AssertView(await GetJsonAsync(restarted.CreateAdminClient(), Screenshots), false, dir, 30);
    }

    [Fact]
    public async Task UnderOpenIdConnectScreenshotsShowOnlyEnabledAndPostChangesNothing()
    {
        using var factory = new ServerFactory();
        // Stored directly because the switch to OpenID Connect is not made through the screenshot
        // form.
        await StoreAsync(factory, "AuthenticationType", "OpenIdConnect");
        await StoreAsync(factory, "Screenshots", new ScreenshotsSettings(true, "/shots", null, 7, true));
        var client = factory.CreateAdminClient();

        // Under OpenID Connect, only the enabled flag is reported; the folder and the day limit
        // come back null even though both are stored.
        AssertView(await GetJsonAsync(client, Screenshots), true, null, null);
        (await PostScreenshotsAsync(client, false, "", true, null)).EnsureSuccessStatusCode();
        // The POST still answers with success, but record equality shows that the stored settings
        // are identical to those seeded above.
        Assert.Equal(new ScreenshotsSettings(true, "/shots", null, 7, true),
            factory.Resolve<GlobalAppSettings>().GetSnapshot().GetScreenshotsSettings());
    }

    [Fact]
    public async Task SetupShowsContentWithoutPasswordAndDownloadsTheTrackerSettings()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateAdminClient();
        // With no deployment content stored, GET answers 204 rather than returning an empty
        // object.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/setup")).StatusCode);

        // Nothing stored: the server's own URL is filled in, nulls are left out.
        var response = await client.PostAsync("/ui-api/setup", null);
        response.EnsureSuccessStatusCode();
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition.FileName);
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        // The download falls back to the test server's own base address as the server URL; the
        // "_override" member is present even though nothing was stored.
        Assert.Equal("""{"server":{"url":"http://localhost"},"_override":"forbid"}""",
            JsonNode.Parse(await response.Content.ReadAsStringAsync())!.ToJsonString());

        await StoreAsync(factory, "DeploymentContent",
            new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "https://mt.example.com", Password = "client-secret" } });
        var view = await GetJsonAsync(client, "/ui-api/setup");
        Assert.Equal("https://mt.example.com", (string?)view["server"]!["url"]);
        // The view withholds the stored password, while the snapshot on the next line shows that
        // the password is still kept in the store.
        Assert.Null((string?)view["server"]!["password"]);
        Assert.Equal("client-secret", factory.Resolve<GlobalAppSettings>().GetSnapshot().GetDeploymentContent()!.Server!.Password);

        response = await client.PostAsync("/ui-api/setup", null);
        // The downloaded file, unlike the view, includes the stored password.
        Assert.Equal("""{"server":{"url":"https://mt.example.com","password":"client-secret"},"_override":"forbid"}""",
            JsonNode.Parse(await response.Content.ReadAsStringAsync())!.ToJsonString());
    }

    [Fact]
    public async Task CheckUserAnswersByUserStateAndAuthenticationType()
    {
        using var factory = new ServerFactory();
        var users = factory.Resolve<UserService>();
        // A user created with only a lock secret has no password yet; checkUser reports such a
        // user as CheckOnClient.
        await users.CreateUserAsync(users.CreateUserSource("locked@example.com", lockSecret: "lock-secret"));
        var client = factory.CreateAdminClient();
        Task<string> Check(string name) => client.GetStringAsync($"/ui-api/setup/checkUser?clientUsername={Uri.EscapeDataString(name)}");

        Assert.Equal("\"Invalid\"", await Check(""));
        Assert.Equal("\"Invalid\"", await Check("nobody@example.com"));
        // The administrator's name in upper case is still reported as Valid, so the lookup ignores
        // letter case.
        Assert.Equal("\"Valid\"", await Check(ServerFactory.AdminName.ToUpper()));
        Assert.Equal("\"CheckOnClient\"", await Check("locked@example.com"));

        // Windows authentication needs DOMAIN\user; off Windows the domain check fails, so Invalid.
        await StoreAsync(factory, "AuthenticationType", "Windows");
        Assert.Equal("\"Invalid\"", await Check(ServerFactory.AdminName));
        Assert.Equal("\"Invalid\"", await Check(@"DOMAIN\user"));
    }

    [Fact]
    public async Task UserWithoutTheOperationIsRefused()
    {
        using var factory = new ServerFactory();
        var users = factory.Resolve<UserService>();
        await users.CreateUserAsync(users.CreateUserSource("plain@example.com", lockSecret: "lock-secret"));
        // Unlocking with a password turns the locked user into a plain user who can sign in with
        // Basic credentials but holds none of the operations these routes require.
        await users.UnlockUserAsync(users.CreateUserSource("plain@example.com", password: "Plain-Password-1",
            token: "token", cookieSecret: "cookie", lockSecret: "lock-secret"), default);
        var client = factory.CreateClient("plain@example.com", "Plain-Password-1");

        foreach (var send in new Func<Task<HttpResponseMessage>>[]
        {
            () => client.GetAsync(Screenshots),
            () => PostScreenshotsAsync(client, true, "", true, 5),
            () => client.GetAsync("/ui-api/setup"),
            () => client.PostAsync("/ui-api/setup", null),
        })
        {
            var response = await send();
            // Missing permission is not reported as 401 or 403: the UnauthorizedAccessException
            // escapes as a 500, and its type name appears in the response body.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains(nameof(UnauthorizedAccessException), await response.Content.ReadAsStringAsync());
        }

        // Although the refused POST asked to enable screenshots, the stored settings remain
        // switched off.
        Assert.False(factory.Resolve<GlobalAppSettings>().GetSnapshot().GetScreenshotsSettings().Enabled);
    }

    [Fact]
    public async Task UpdatersCommitOrDiscardAndStoredValuesWinOverConfiguration()
    {
        using var factory = new ServerFactory();
        var settings = factory.Resolve<GlobalAppSettings>();
        var before = settings.GetSnapshot();
        // This value comes from configuration, because nothing has been stored yet.
        Assert.Equal(new DateOnly(2026, 12, 1), before.Get<DateOnly>("StartOfMonth"));

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetScreenshotsEnabled(true);
            // An updater reads its own pending change before any commit.
            Assert.True(updater.GetScreenshotsSettings().Enabled);
        }

        // Disposing the updater without committing discarded the change.
        Assert.False(settings.GetSnapshot().GetScreenshotsSettings().Enabled);

        // The discarded updater let the next one in.
        using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(cancel.Token))
        {
            updater.Set("StartOfMonth", new DateOnly(2027, 1, 1));
            await updater.CommitAsync();
        }

        Assert.Equal(new DateOnly(2027, 1, 1), settings.GetSnapshot().Get<DateOnly>("StartOfMonth"));
        // A snapshot taken earlier keeps its old value, so snapshots do not follow later commits.
        Assert.Equal(new DateOnly(2026, 12, 1), before.Get<DateOnly>("StartOfMonth"));
        Assert.Equal(new DateOnly(2027, 1, 1), settings.GetSnapshotForGlobalScope(null, false).Get<DateOnly>("StartOfMonth"));
        // With false, only stored values are returned, so a key that exists only in configuration
        // reads as null; with true, the configured default is filled in.
        Assert.Null(settings.GetSnapshotForGlobalScope(null, false).Get<string>("AuthenticationType"));
        Assert.Equal("ManicTime", settings.GetSnapshotForGlobalScope(null, true).AuthenticationType());

        // A user-scope updater writes only its own document; deleting its keys falls back to configuration.
        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(2)]))
        {
            updater.Set("StartOfMonth", new DateOnly(2028, 2, 1));
            await updater.CommitAsync();
        }

        // A commit made in user 2's scope leaves the global value unchanged.
        Assert.Equal(new DateOnly(2027, 1, 1), settings.GetSnapshot().Get<DateOnly>("StartOfMonth"));
        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(2)]))
        {
            Assert.Equal(new DateOnly(2028, 2, 1), updater.Get<DateOnly>("StartOfMonth"));
            // GetAllRootKeys lists only the keys stored in this scope's own document.
            Assert.Equal(["StartOfMonth"], updater.GetAllRootKeys());
            updater.Delete("StartOfMonth");
            await updater.CommitAsync();
        }

        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(2)]))
        {
            Assert.Empty(updater.GetAllRootKeys());
            // After the delete, the read falls back to the configured value, not to the value
            // committed in the global scope.
            Assert.Equal(new DateOnly(2026, 12, 1), updater.Get<DateOnly>("StartOfMonth"));
        }
    }

    [Fact]
    public async Task ClientSettingsKeepOtherKeysAndReadBackCamelCased()
    {
        using var factory = new ServerFactory();
        var settings = factory.Resolve<GlobalAppSettings>();
        var original = new JsonObject { ["other"] = 1 };
        var global = new DynamicSettings(original).Update("licensing", new ClientSettingsLicensingDto { License = "not-a-key" }).Serialize();
        Assert.Equal("""{"other":1,"licensing":{"license":"not-a-key"}}""", global.ToJsonString());
        // Update returns a new settings object and leaves the JsonObject it was given unchanged;
        // the DTO's License property is written under the camel-cased name "license".
        Assert.Equal("""{"other":1}""", original.ToJsonString());

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // The with expression replaces only Global and keeps the rest of the stored client
            // settings.
            updater.SetClientSettings(updater.GetClientSettings() with { Global = global });
            await updater.CommitAsync();
        }

        Assert.Equal("not-a-key", settings.GetSnapshot().GetClientSettings().DeserializeGlobal()!.Licensing!.License);
    }
}
