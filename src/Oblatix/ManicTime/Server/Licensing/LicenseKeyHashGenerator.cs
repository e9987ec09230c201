/*
 * Turns a license key string into the Base64 text of the MD5 hash of its UTF-8 bytes, using one
 * hash instance that every call shares.
 */
namespace Oblatix.ManicTime.Server.Licensing
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public static class LicenseKeyHashGenerator
    {
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

        public static string GenerateHash(string licenseKey)
        {
            return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
        }
    }
}
