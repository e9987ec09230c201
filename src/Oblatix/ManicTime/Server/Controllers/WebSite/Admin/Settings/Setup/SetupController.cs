namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        this._authorizationTokenAccessor = authorizationTokenAccessor;
        this._globalAppSettings = globalAppSettings;
        this._userDatabase = userDatabase;
        this._logger = logger;
    }

    [Authorize]
    [HttpGet("")]
    public DeploymentFileDto Get()
    {
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var snapshot = this._globalAppSettings.GetSnapshot();
        var deploymentContent = snapshot.GetDeploymentContent();
        // The preparation flag is true here and false in CheckUser.
        ClientSettingsSaver.PrepareDeploymentContent(deploymentContent, true);

        return deploymentContent;
    }

    [Authorize]
    [HttpGet("checkUser")]
    public async Task<object> CheckUser(
        string clientUsername,
        string? clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var appSettings = this._globalAppSettings.GetSnapshot();

            if (appSettings.AuthenticationType() == "ManicTime")
            {
                // The key is the lower-cased username, so "Alice" looks up "alice".
                var matchingUsers = await this._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (matchingUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // One match with a null LockSecret gives Valid, and matches that all have a
                // LockSecret give CheckOnClient. Two matches with a null LockSecret make
                // SingleOrDefault throw, which the catch turns into Invalid.
                var user = matchingUsers.SingleOrDefault(a => a.LockSecret == null);

                return user != null ? ClientValidStatus.Valid : ClientValidStatus.CheckOnClient;
            }

            // "CORP\bob" splits into "CORP" and "bob". Both "bob" and "a\b\c" fail the length
            // check and give Invalid.
            var userdomain = clientUsername.Split('\\');
            if (userdomain.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // Without a password update, the supplied password is replaced by the one in the
            // prepared deployment content, which is null when the content or its Server section is
            // missing.
            if (!updateClientPassword)
            {
                var deploymentContent = this._globalAppSettings.GetSnapshot().GetDeploymentContent();
                ClientSettingsSaver.PrepareDeploymentContent(deploymentContent, false);

                clientPassword = deploymentContent?.Server?.Password;
            }

            return this.CheckWindowsUser(userdomain[0], userdomain[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // These headers make the JSON returned below download as ManicTimeTrackerSettings.json.
        this.Response.ContentType = MediaTypes.ApplicationJson;
        this.Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        var snapshot = this._globalAppSettings.GetSnapshot();
        var deploymentContent = snapshot.GetDeploymentContent() ?? new DeploymentFileDto();

        deploymentContent.Server ??= new ClientSettingsServerDto();
        if (deploymentContent.Server.Url == null)
        {
            deploymentContent.Server.Url = $"{this.Request.Scheme}://{this.Request.Host}";
        }

        deploymentContent._override = "forbid";

        // The output is indented and camelCase, and null properties are left out, so unset
        // settings don't appear in the file.
        var settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        return this.Json(deploymentContent, settings);
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(
        string domain,
        string username,
        string? password)
    {
        // A domain equal to this machine's name, compared case-insensitively, is checked against
        // local accounts; any other name is checked as a domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;

        try
        {
            using var principalContext = new PrincipalContext(contextType, domain);
            // A null password is passed through via the null-forgiving operator. Any exception
            // from creating the context or validating is logged and gives false.
            return principalContext.ValidateCredentials(username, password!);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
