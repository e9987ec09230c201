/*
 * Turns a null reference or an empty nullable into an InvalidOperationException that names the
 * type; any other value comes back non-nullable.
 */
namespace Oblatix.ManicTime.Shared.Users;

public static class AssertNotNullExtensions
{
    public static T AssertNotNull<T>(this T? value) where T : class =>
        value ?? throw new InvalidOperationException($"{typeof(T).Name} value is null.");

    public static T AssertNotNull<T>(this T? value) where T : struct =>
        value ?? throw new InvalidOperationException($"{typeof(T).Name} value is null.");
}
