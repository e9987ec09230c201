using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// A licence key is text (in the encoding of the licence parameters) of DES-encrypted bytes:
/// a checksum (CryptoUtil.ComputeChecksum of the rest), the quantity (Int32), the licence name
/// (UTF-8) and an RSA signature of quantity and name, as long as the signing key.
/// </summary>
internal partial class LicenseManagerProvider
{
    private const int ChecksumLength = sizeof(ushort);
    private const int QuantityLength = sizeof(int);

    /// <summary>
    /// The first <paramref name="length"/> bytes of the SHA-256 hash of the encryption key text.
    /// </summary>
    internal static byte[] DeriveKeyBytes(string text, int length)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, length).ToArray();
    }

    /// <summary>
    /// Encrypts mode and data in the layout of a licence key, without a signature, so the result
    /// is never accepted as a licence.
    /// </summary>
    public virtual string EncryptData(SharedReportConfig cryptoInfo, byte[] key, byte[] data, int mode)
    {
        byte[] body = new byte[QuantityLength + data.Length];
        BitConverter.GetBytes(mode).CopyTo(body, 0);
        data.CopyTo(body, QuantityLength);
        byte[] plain = new byte[ChecksumLength + body.Length];
        BitConverter.GetBytes(CryptoUtil.ComputeChecksum(body)).CopyTo(plain, 0);
        body.CopyTo(plain, ChecksumLength);
        UseDesKey(key);
        return EncryptWithDes(plain, cryptoInfo.Scope);
    }

    /// <summary>
    /// Accepts a key only when it decodes with CurrentLicenseData (DES key derived from its
    /// encryption key, its encoding, an intact checksum) and its signature verifies with their
    /// public key. Anything else returns null with the reason in <paramref name="message"/>.
    /// With <paramref name="describe"/>, an accepted key puts its licence name in the message.
    /// The usage mode does not change the check.
    /// </summary>
    /// <exception cref="SHA1EncryptionNotSupportedException">The SHA1 signature check cannot run.</exception>
    protected internal virtual LicenseDetails? ValidateLicense(string? licenseKey, LicenseUsageMode usageMode, bool describe, ref string? message)
    {
        SharedReportConfig? config = CurrentLicenseData;
        if (config?.Description == null)
        {
            message = "No licence parameters are loaded to check the key with.";
            return null;
        }
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            message = "No licence key was given.";
            return null;
        }

        byte[] payload;
        byte[] signature;
        try
        {
            UseDesKey(DeriveKeyBytes(config.Description, config.Weight));
            byte[] plain = DecryptLicenseBlob(licenseKey, config.Scope);
            int signatureLength = config.SigningProvider.KeySize / 8;
            if (plain.Length < ChecksumLength + QuantityLength + signatureLength)
            {
                message = "The licence key is too short.";
                return null;
            }
            byte[] body = plain[ChecksumLength..];
            if (BitConverter.ToUInt16(plain, 0) != CryptoUtil.ComputeChecksum(body))
            {
                message = "The licence key is damaged.";
                return null;
            }
            payload = body[..^signatureLength];
            signature = body[^signatureLength..];
        }
        catch (Exception ex)
        {
            message = "The licence key cannot be decoded: " + ex.Message;
            return null;
        }

        bool verified;
        try
        {
            verified = CryptoUtil.VerifyData(config.SigningProvider, payload, signature);
        }
        catch (CryptographicException ex)
        {
            throw new SHA1EncryptionNotSupportedException("The SHA1 signature of the licence key cannot be checked here.", ex);
        }
        if (!verified)
        {
            message = "The licence key signature does not verify.";
            return null;
        }

        string licenseName = Encoding.UTF8.GetString(payload, QuantityLength, payload.Length - QuantityLength);
        if (describe)
        {
            message = licenseName;
        }
        return new LicenseDetails(licenseKey, BitConverter.ToInt32(payload, 0), licenseName);
    }

    protected internal virtual LicenseDetails? ValidateLicense(string? licenseKey, LicenseContext context, Type type)
    {
        string? message = null;
        return ValidateLicense(licenseKey, context.UsageMode, false, ref message);
    }

    /// <summary>
    /// Sets the DES key (padded as PadKey does) and the IV from its first seven bytes, as
    /// PopulateLicenseData builds its IV.
    /// </summary>
    private static void UseDesKey(byte[] key)
    {
        desKey = PadKey(key);
        desIv = new byte[8];
        Array.Copy(desKey, 0, desIv, 0, 7);
    }
}
