/*
 * Starts the server. It registers its services in an Autofac container, sets process-wide
 * encryption and database settings from configuration, and builds the web host on that container
 * with middleware and controllers. When the user store is empty, it creates the configured
 * administrator, then serves requests. The container is built first, so startup code and the host
 * share the same single instances. The statics and the administrator are in place before Run
 * starts listening.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

var builder = WebApplication.CreateBuilder(args);

// The application container holds the server's own services; the web host runs as a child scope
// of it. Configuration is handed in live, so settings added by the host are seen when read.
var containerBuilder = new ContainerBuilder();
containerBuilder.RegisterModule<AppServicesModule>();
containerBuilder.RegisterModule<LicensingModule>();
containerBuilder.RegisterModule<MyTimelinesModule>();
containerBuilder.RegisterActiveDirectory();
// Logging comes in through a plain service collection, filtered by the Logging section and written
// to the console, so container services can take ILogger<T>.
containerBuilder.Populate(new ServiceCollection().AddLogging(logging => logging.AddConfiguration(builder.Configuration.GetSection("Logging")).AddConsole()));
containerBuilder.RegisterInstance<IConfiguration>(builder.Configuration);
containerBuilder.RegisterInstance(TimeProvider.System);
// Each type gets one shared instance, resolvable as itself and as every interface it implements;
// the host's child scope sees that same instance.
containerBuilder.RegisterTypes(
        typeof(JsonFileStore), typeof(GlobalAppSettings), typeof(FileXmlRepository),
        typeof(UserService), typeof(UserDatabase), typeof(WindowsUserFinder), typeof(PasswordHasher),
        typeof(TokenGenerator), typeof(UserContextAccessor), typeof(MultitenancySettings),
        typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase),
        typeof(AnnualLeaveDatabase), typeof(NotificationService), typeof(TagCombinationListDatabase),
        typeof(AssignmentUpdaterFactory), typeof(CategoryAutomaticAssignmentService),
        typeof(ScreenshotsDiagnosticsService), typeof(TeamMembersChecker), typeof(VisibleUsersChecker),
        typeof(TimelineService), typeof(ServerTagTimelineService), typeof(TagImportService), typeof(TimelineLockService))
    .AsSelf().AsImplementedInterfaces().SingleInstance();
// Without SingleInstance, each resolve calls GetSnapshot again and gets the settings as they stand
// at that moment.
containerBuilder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
var container = containerBuilder.Build();

// Both settings must be present as valid Base64 text, or startup throws here, before the host is
// built.
XmlEncryptionHelper.SetKey(Convert.FromBase64String(builder.Configuration["XmlEncryption:Key"]!));
XmlEncryptionHelper.SetIv(Convert.FromBase64String(builder.Configuration["XmlEncryption:Iv"]!));
// GetConnectionString gives null when the string is not configured.
ManicTimeMasterDatabase.ConnectionString = builder.Configuration.GetConnectionString("ManicTimeMaster");

// Host registrations go into a child scope, so they can depend on container services, but the
// container itself cannot resolve them.
builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
// The container's console logger serves the host too.
builder.Logging.ClearProviders();
builder.Services.RegisterKeyRepository(container);
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddApplicationInsightsTelemetry();
builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
builder.Services.AddAuthorization();

var app = builder.Build();
app.ConfigureAppInsights();
app.UseUi();
// Authorization is added after the UI middleware and before the controller endpoints it guards.
app.UseAuthorization();
app.MapControllers();

// Nothing else creates the administrator, so the first start creates the configured one as user 1.
var userService = container.Resolve<UserService>();
var adminName = app.Configuration["Administrator:Username"];
// A configured name is not enough: the store must hold no users at all, so later starts leave
// existing users as they are.
if (!string.IsNullOrEmpty(adminName) && (await container.Resolve<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Length == 0)
{
    var tokenGenerator = container.Resolve<TokenGenerator>();
    // The same lock secret goes to both calls: the user is created locked with it, and unlocking
    // needs it back to set the password, token and cookie secret.
    var lockSecret = tokenGenerator.Generate();
    await userService.CreateUserAsync(userService.CreateUserSource(adminName, lockSecret: lockSecret));
    await userService.UnlockUserAsync(userService.CreateUserSource(adminName, password: app.Configuration["Administrator:Password"],
        token: tokenGenerator.Generate(), cookieSecret: tokenGenerator.Generate(), lockSecret: lockSecret), CancellationToken.None);
}

app.Run();

public partial class Program;
