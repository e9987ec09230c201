/*
 * Drives the licence endpoints and licence classes through a ServerFactory. StoreLicensingAsync
 * writes licensing text straight into the global client settings, and StoredLicensing reads it
 * back. Each test therefore fixes what is stored before calling the API and compares it
 * afterwards. The tests cover how stored text is shown, what posting each licence type stores, and
 * how the check endpoint fails. They also cover what a user without settings rights sees, and that
 * file operations load nothing and write nothing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The stand-ins in stubs/ answer null and 0, so no licence key is made or accepted here: stored
/// licensing text is arbitrary non-key text, written the way LicenseUpdater writes it.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// It must stay non-blank, because blank text is read back as no licence.
    /// </summary>
    private const string NotAKey = "ABCD-EFGH";

    [Fact]
    public async Task Get_AnswersNoContentUntilLicensingIsStored_ThenShowsIt()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateAdminClient();

        // A fresh factory has no licensing stored, so the view is NoContent.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);

        await StoreLicensingAsync(factory, NotAKey);
        var response = await client.GetAsync("/ui-api/license");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var view = await response.Content.ReadFromJsonAsync<JsonObject>();
        // This text is shown as a trial whose quantity is the seat count of LicenseInfo.rqv, and
        // no licence key is returned.
        Assert.Equal("trial", (string?)view!["licenseType"]);
        Assert.Equal(LicenseInfo.rqv.LicenseCheckInfo.SeatCount, (int?)view["quantity"]);
        Assert.Null(view["licenseKey"]?.GetValue<string>());

        // A blank licence is read back as none.
        await StoreLicensingAsync(factory, "  ");
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task TrialGrantsNoMoreUsersThanNoLicence()
    {
        using var factory = new ServerFactory();
        var resolver = factory.Resolve<LicenseResolver>();
        var users = factory.Resolve<UserService>();

        // The administrator is the one active user, which already fills the no-licence limit.
        Assert.Null(resolver.GetRestrictionsOrNull());
        Assert.False(await users.IsUserCountBelowLicenseLimitAsync(CancellationToken.None));

        await StoreLicensingAsync(factory, NotAKey);
        var trial = resolver.GetRestrictionsOrNull();
        // The resolver returns the LicenseInfo.rqv object itself, not an equal copy.
        Assert.Same(LicenseInfo.rqv, trial);
        Assert.Equal(LicenseKeyKind.Trial, trial!.LicenseType.Kind);
        // The trial's seats still leave no room beside the administrator.
        Assert.False(await users.IsUserCountBelowLicenseLimitAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Post_StoresWhatLicenseKeyMakes_AnyOtherTypeStoresNothing()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateAdminClient();

        // This stored text gives a known value, which the post with an unknown type must leave
        // unchanged.
        await StoreLicensingAsync(factory, NotAKey);
        (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "other", licenseKey = "x" })).EnsureSuccessStatusCode();
        // An unknown licenseType still answers with success, yet it stores nothing.
        Assert.Equal(NotAKey, StoredLicensing(factory)!.License);

        (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        var stored = StoredLicensing(factory);
        Assert.NotNull(stored);
        // Posting a trial stores the formatted empty key, not blank text.
        Assert.Equal(LicenseKey.Empty.Format(), stored.License);

        await StoreLicensingAsync(factory, NotAKey);
        (await client.PostAsJsonAsync("/ui-api/license",
            new { licenseType = "license", licenseName = " Name ", licenseKey = NotAKey })).EnsureSuccessStatusCode();
        // The expected text comes from LicenseKey itself with the same untrimmed name, so this
        // checks that the endpoint stores what Create and Format make, not a fixed string.
        Assert.Equal(LicenseKey.Create(" Name ", NotAKey).Format(), StoredLicensing(factory)!.License);
    }

    [Fact]
    public async Task Check_RunsIntoCreateRsaProviderFailure_AndStaysSo()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateAdminClient();

        // Two rounds show that the failure is not remembered as a result: the second check fails
        // the same way.
        for (var i = 0; i < 2; i++)
        {
            var response = await client.GetAsync($"/ui-api/license/check?licenseName=Name&licenseKey={NotAKey}");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            var body = await response.Content.ReadAsStringAsync();
            Assert.Contains(nameof(InvalidOperationException), body);
            // The body names both the exception type and the method it came from, so the error
            // response must carry exception details.
            Assert.Contains(nameof(CryptoUtil.CreateRsaProvider), body);
        }
        // A failed check leaves no current licence data set.
        Assert.Null(LicenseManagerProvider.CurrentLicenseData);
    }

    [Fact]
    public async Task UserWithoutEditSettings_GetsEmptyResults_AndPostIsRefused()
    {
        using var factory = new ServerFactory();
        var users = factory.Resolve<UserService>();
        const string name = "user@example.com", password = "User-Password-1";
        // The user is created locked; unlocking with the same lock secret sets its password, and
        // the assert requires the unlocked user back.
        await users.CreateUserAsync(users.CreateUserSource(name, lockSecret: "lock"));
        Assert.NotNull(await users.UnlockUserAsync(users.CreateUserSource(name, password: password, token: "t",
            cookieSecret: "c", lockSecret: "lock"), CancellationToken.None));
        await StoreLicensingAsync(factory, NotAKey);
        var client = factory.CreateClient(name, password);

        // Licensing is stored, yet this user is answered as if none were.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);

        var check = await client.GetAsync($"/ui-api/license/check?licenseName=Name&licenseKey={NotAKey}");
        Assert.Equal(HttpStatusCode.OK, check.StatusCode);
        var result = await check.Content.ReadFromJsonAsync<JsonObject>();
        // The check succeeds for this user, but every property of its answer is null.
        Assert.All(result!, property => Assert.Null(property.Value));

        var post = await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" });
        Assert.False(post.IsSuccessStatusCode);
        // The refused post left the stored text as it was.
        Assert.Equal(NotAKey, StoredLicensing(factory)!.License);
    }

    [Fact]
    public void FileOperations_RefuseEveryKey()
    {
        using var factory = new ServerFactory();
        var provider = factory.Resolve<LicenseManagerProvider>();
        var dir = Directory.CreateTempSubdirectory("licence-files-").FullName;
        try
        {
            var type = typeof(LicensingTests);
            // The path is the assembly's directory, a dot, the test type's full name and .License:
            // for an assembly in /a/b it gives /a/b.Server.Tests.LicensingTests.License.
            var typeFile = $"{Path.GetDirectoryName(type.Assembly.Location)}.{type.FullName}.License";
            var newFile = Path.Combine(dir, "new.License");
            var keptFile = Path.Combine(dir, "kept.License");
            File.WriteAllText(keptFile, NotAKey);

            // The null-forgiving operator lets null through, along with an empty value and a
            // non-key value.
            foreach (var key in new[] { NotAKey, "", null })
            {
                Assert.Null(provider.ParseLicense(key!));
                // ReadLicenseKey gives back an object even for empty and null input.
                Assert.NotNull(provider.ReadLicenseKey(key!));
                Assert.Null(provider.LoadLicenseForType(type, key!));
                Assert.Null(provider.LoadLicenseFromFile(newFile, key!));
            }
            // Loading by type or from a file created neither file.
            Assert.False(File.Exists(typeFile));
            Assert.False(File.Exists(newFile));
            Assert.Null(provider.GetLicense(keptFile));
            Assert.Throws<ArgumentNullException>(() => provider.SaveLicenseForType(type, null!));
            // Saving a null licence throws, whether by type or to a file.
            Assert.Throws<ArgumentNullException>(() => provider.SaveLicenseToFile(newFile, null!));

            provider.DeleteLicenseForType(type);
            provider.DeleteLicenseFile(keptFile);
            Assert.False(File.Exists(keptFile));
            // Deleting removes the file, and asking again for the missing file answers null
            // without throwing.
            Assert.Null(provider.GetLicense(keptFile));
        }
        finally
        {
            // This runs even when an assert fails, and removes the temp directory with everything
            // in it.
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Only the licensing entry of the Global settings is replaced; other entries are carried over
    /// from the current settings. CommitAsync writes the result before the updater is disposed.
    /// </summary>
    private static async Task StoreLicensingAsync(ServerFactory factory, string license)
    {
        using var updater = await factory.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        var current = updater.GetClientSettings();
        updater.SetClientSettings(current with
        {
            Global = new DynamicSettings(current.Global).Update("licensing", new ClientSettingsLicensingDto { License = license }).Serialize()
        });
        await updater.CommitAsync();
    }

    /// <summary>
    /// A new snapshot is taken on each call, so it sees what was committed since; the result is
    /// null when global settings or their licensing part are missing.
    /// </summary>
    private static ClientSettingsLicensingDto? StoredLicensing(ServerFactory factory) =>
        factory.Resolve<GlobalAppSettings>().GetSnapshot().GetClientSettings().DeserializeGlobal()?.Licensing;
}
