/*
 * Whether a user holds a licence seat; ServerUser gives No when archived.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum UserIsActivatedLicensingState
{
    No,
    Yes,
}
