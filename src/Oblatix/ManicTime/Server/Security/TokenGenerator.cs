using System.Buffers.Text;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
    /// <summary>
    /// A new random secret of 32 bytes, Base64Url-encoded (43 characters).
    /// </summary>
    public string Generate() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
