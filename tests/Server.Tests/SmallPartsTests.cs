/*
 * Covers several separate server pieces, each in its own test: creating the administrator at first
 * start, Application Insights sampling, NDJSON streaming, encrypted storage of data protection
 * keys, copying values into moved-data resources, and license key hashing. The tests that need the
 * host start a ServerFactory; the others construct the class under test directly. The private
 * classes at the end replace real infrastructure with in-memory recorders, so that a test can
 * inspect flushes, sent telemetry and log lines afterwards.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class SmallPartsTests
{
    [Fact]
    public async Task StartCreatesTheAdministratorOnceAndTheApiWantsCredentials()
    {
        using var factory = new ServerFactory();
        // Without credentials the API answers 401; with the administrator's Basic credentials the
        // same route answers 204.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await factory.CreateAdminClient().GetAsync("/ui-api/license")).StatusCode);
        var admin = Assert.Single(await factory.Resolve<IUserDatabase>().GetAllUsersAsync(CancellationToken.None));
        // The administrator is created as user 1 with no lock secret, so the account is usable
        // straight away.
        Assert.Equal((1, ServerFactory.AdminName, null), (admin.UserId, admin.Username, admin.LockSecret));

        using var restarted = new ServerFactory(factory.DataDir);
        // A restart on the same data folder finds the existing administrator and does not add a
        // second one.
        Assert.Single(await restarted.Resolve<IUserDatabase>().GetAllUsersAsync(CancellationToken.None));
        Assert.Equal(HttpStatusCode.NoContent, (await restarted.CreateAdminClient().GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public void SamplingIsConfiguredAtStartAndExcludedTypesAreNeverSampledOut()
    {
        var logs = new List<string>();
        using var factory = new ServerFactory();
        // WithWebHostBuilder starts a separate host that layers these settings over the base
        // factory's settings: 1 percent sampling, with requests and dependencies excluded.
        using var sampled = factory.WithWebHostBuilder(builder => builder
            .UseSetting("AppInsightsSampling:Percentage", "1")
            .UseSetting("AppInsightsSampling:ExcludedTypes:0", "Request")
            .UseSetting("AppInsightsSampling:ExcludedTypes:1", "Dependency")
            .ConfigureLogging(logging => logging.AddProvider(new ListLoggerProvider(logs))));
        var channel = new ListChannel();
        // The channel is replaced after the host has started, so every item that passes sampling
        // ends up in the in-memory list.
        sampled.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryChannel = channel;
        var client = sampled.Services.GetRequiredService<TelemetryClient>();
        for (var i = 0; i < 100; i++)
        {
            client.TrackRequest(new RequestTelemetry { Name = "r" + i });
            client.TrackDependency(new DependencyTelemetry { Name = "d" + i });
            client.TrackEvent(new EventTelemetry("e" + i));
        }

        Assert.Contains(logs, line => line.StartsWith("Sampling enabled: {\"Percentage\":1"));
        Assert.Equal(100, channel.Items.Count(item => item is RequestTelemetry));
        Assert.Equal(100, channel.Items.Count(item => item is DependencyTelemetry));
        // At 1 percent, only a few of the 100 events should survive; the bound of under 50 leaves
        // room for how sampling decides.
        Assert.True(channel.Items.Count(item => item is EventTelemetry) < 50);
    }

    [Fact]
    public void ExtendedSamplingKeepsSevereTracesAndExcludedCategories()
    {
        // Traces at Warning or above, and traces whose category starts with "Oblatix", are to be
        // exempt from sampling.
        var processor = new ExtendedSamplingTelemetryProcessor(new NullProcessor(), ["Oblatix"], SeverityLevel.Warning);
        ITelemetry[] items =
        [
            new TraceTelemetry("error", SeverityLevel.Error),
            new TraceTelemetry("category", SeverityLevel.Information) { Properties = { ["CategoryName"] = "oblatix.ManicTime" } },
            new TraceTelemetry("info", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Microsoft" } },
            new EventTelemetry("event"),
        ];
        foreach (var item in items)
        {
            processor.Process(item);
        }

        // Kept items are marked 100 percent so later sampling keeps them; the category matched
        // despite its lower-case first letter. The other two items are left unmarked.
        Assert.Equal([100, 100, null, null], items.Select(item => ((ISupportSampling)item).SamplingPercentage));
    }

    [Fact]
    public async Task NdJsonWritesOneLineAnItemAndFlushesEach()
    {
        var stream = new FlushRecordingStream();
        await Items().WriteToNdJsonStreamAsync(stream);

        Assert.Equal("{\"id\":1,\"name\":\"a\"}\n{\"id\":2,\"name\":\"b\"}\n", Encoding.UTF8.GetString(stream.ToArray()));
        // Each line is 19 characters plus "\n", i.e. 20 bytes, so a flush after each item records
        // lengths 20 and 40.
        Assert.Equal([20, 40], stream.Flushes);

        static async IAsyncEnumerable<Item> Items()
        {
            // Yielding first makes the sequence truly asynchronous, so the writer cannot treat it
            // as already complete.
            await Task.Yield();
            yield return new Item(1, "a");
            yield return new Item(2, "b");
        }
    }

    [Fact]
    public void DataProtectionKeysAreStoredEncryptedAndReadBackAfterARestart()
    {
        var dataDir = Directory.CreateTempSubdirectory("server-tests-").FullName;
        try
        {
            string secret;
            // The folder is passed in, so neither factory deletes it; the finally block does that.
            using (var factory = new ServerFactory(dataDir))
            {
                secret = factory.Resolve<IDataProtectionProvider>().CreateProtector("test").Protect("payload");
            }

            var keyDir = Path.Combine(dataDir, "AspNetCoreDataProtection");
            var keyFile = Assert.Single(Directory.GetFiles(keyDir, "*.xml"));
            // The stored key file contains no plain key element, which shows the key is written
            // encrypted.
            Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
            File.WriteAllText(Path.Combine(keyDir, "broken.xml"), "not encrypted");

            using var restarted = new ServerFactory(dataDir);
            Assert.Equal("payload", restarted.Resolve<IDataProtectionProvider>().CreateProtector("test").Unprotect(secret));
            // After the restart the payload still unprotects, and the unreadable file has been
            // removed, leaving only the original key file.
            Assert.Equal([keyFile], Directory.GetFiles(keyDir, "*.xml"));
        }
        finally
        {
            Directory.Delete(dataDir, true);
        }
    }

    [Fact]
    public void MovedDataResourcesCopyTheirValuesAndKeyHashesAreStable()
    {
        var report = SharedReportResource.Create(new SharedReport(7, "hash", "name", ["a+b"], 2));
        Assert.Equal((7, "hash", "name", "a+b", 2), (report.Id, report.Hash, report.Name, Assert.Single(report.TagCombinations!), report.BillableFilterType));

        var time = DateTimeOffset.UtcNow;
        var screenshot = ScreenshotDocumentsResource.Create("oidc", null, time, 5);
        Assert.Equal(("oidc", null, time, 5L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));

        // The hash is the same for equal keys and differs for different keys.
        Assert.Equal(LicenseKeyHashGenerator.GenerateHash("KEY-1"), LicenseKeyHashGenerator.GenerateHash("KEY-1"));
        Assert.NotEqual(LicenseKeyHashGenerator.GenerateHash("KEY-1"), LicenseKeyHashGenerator.GenerateHash("KEY-2"));
    }

    private record Item(int Id, string Name);

    /// <summary>
    /// Records the stream's Length at each FlushAsync, so the test can see how many bytes had been
    /// written before each flush.
    /// </summary>
    private sealed class FlushRecordingStream : MemoryStream
    {
        public List<long> Flushes { get; } = [];

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flushes.Add(Length);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Terminates the processor chain with no effect, so the only visible result of the processor
    /// under test is the marks it leaves on the items.
    /// </summary>
    private sealed class NullProcessor : ITelemetryProcessor
    {
        public void Process(ITelemetry item)
        {
        }
    }

    private sealed class ListChannel : ITelemetryChannel
    {
        public List<ITelemetry> Items { get; } = [];
        public bool? DeveloperMode { get; set; }
        public string? EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Serves as its own logger for every category. The lock guards the shared list, because the
    /// host may log from several threads.
    /// </summary>
    private sealed class ListLoggerProvider(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (lines) lines.Add(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
