using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The answer of the client-user check, sent as its name.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    CheckOnClient,
}
