using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Security;

public static class HashExtensions
{
    /// <summary>
    /// The SHA-512 hash of the text's UTF-8 bytes.
    /// </summary>
    public static byte[] ToSHA512(this string text) => SHA512.HashData(Encoding.UTF8.GetBytes(text));
}
