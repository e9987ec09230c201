/*
 * The operations an AuthorizationToken can grant and a ServerRole lists.
 */
namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    ViewUsers,
    EditTimelines,
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup
}
