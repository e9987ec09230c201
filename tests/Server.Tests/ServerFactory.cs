using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Starts the real program on a fresh data folder with user 1 named as its administrator.
/// </summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public const string AdminName = "admin@example.com";
    public const string AdminPassword = "Admin-Password-1";

    private readonly bool _ownsDataDir;

    /// <summary>
    /// Without a data folder the factory makes a new one and deletes it when disposed.
    /// </summary>
    public ServerFactory(string? dataDir = null)
    {
        _ownsDataDir = dataDir == null;
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("server-tests-").FullName;
    }

    public string DataDir { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDir", DataDir);
        builder.UseSetting("Administrator:Username", AdminName);
        builder.UseSetting("Administrator:Password", AdminPassword);
    }

    public T Resolve<T>() where T : notnull => Services.GetRequiredService<T>();

    public HttpClient CreateClient(string username, string password)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }

    public HttpClient CreateAdminClient() => CreateClient(AdminName, AdminPassword);

    /// <summary>
    /// Runs what follows in the given user's context, holding the given operations.
    /// </summary>
    public IDisposable RunAs(ServerUser user, params Operation[] operations) =>
        Resolve<IUserContextScopeFactory>().Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(user.UserId)));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (_ownsDataDir && Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
    }
}
