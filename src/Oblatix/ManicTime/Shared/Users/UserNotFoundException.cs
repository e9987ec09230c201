/*
 * An exception that always carries the fixed "User not found." message.
 */
namespace Oblatix.ManicTime.Shared.Users;

public class UserNotFoundException() : Exception("User not found.");
