using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Stores secrets as Base64 text. <see cref="Decode"/> undoes <see cref="Hash"/>, because unlocking
/// compares the stored lock secret with the one given.
/// </summary>
public static class SecretHasher
{
    public static string Hash(string secret) => ToBase64(Encoding.UTF8.GetBytes(secret));

    public static string Decode(string hash) => Encoding.UTF8.GetString(Convert.FromBase64String(hash));

    public static string ToBase64(byte[] bytes) => Convert.ToBase64String(bytes);
}
