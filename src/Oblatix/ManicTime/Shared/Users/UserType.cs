/*
 * The two user type names that ServerUser.UserType is compared against.
 */
namespace Oblatix.ManicTime.Shared.Users;

public static class UserType
{
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
}
