/*
 * Finds, checks, saves and deletes license keys for component types, keeping each key as one line
 * in a file under an assembly directory, and turns a checked key into license terms.
 * LicenseManagerProvider plugs into the ComponentModel LicenseManager: its GetLicense override
 * tries the key saved in a runtime context first, then the per-type file. The config and DES key
 * and IV are static, so every instance shares them, and RegisterLicense replaces the config before
 * it parses. LicenseLookupService checks a parsed key against a server id and decodes expiry and
 * seat count. LicensingModule registers both as Autofac singletons.
 */
#pragma warning disable 618

using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class LicenseManagerProvider : LicenseProvider
{
    private readonly ILogger logger;
    private const string KeyAlphabet = (@"23456789ABCDEFGHJKLMNPQRSTUVWXYZ");
    /// <summary>
    /// DES key and IV used by EncryptWithDes, DecryptLicenseBlob and PopulateLicenseData; being
    /// static, they are shared by every provider instance.
    /// </summary>
    private static byte[] desKey;
    private static byte[] desIv;
    /// <summary>
    /// Config that RegisterLicense and RegisterLicenseFile replace, and that LogLicenseEvent reads
    /// for the product label.
    /// </summary>
    private static SharedReportConfig currentLicenseData;
    public LicenseManagerProvider(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger("LicenseProvider");
    }
    /// <summary>
    /// The static config is replaced only after LoadFromXml returns, so if loading throws, the
    /// previous config stays in place.
    /// </summary>
    public static void ResetLicenseState(string xml)
    {
        SharedReportConfig config = new SharedReportConfig();
        config.LoadFromXml(xml);
        currentLicenseData = config;
    }
    /// <summary>
    /// The setter swaps the config directly, with no XML loading.
    /// </summary>
    public static SharedReportConfig CurrentLicenseData
    {
        get
        {
            return currentLicenseData;
        }
        set
        {
            {
                currentLicenseData = value;
            }
        }
    }
    /// <summary>
    /// Encrypt password
    /// </summary>
    public virtual string EncryptPassword(SharedReportConfig cryptoInfo, string password, int mode)
    {
        // Needs a config with a non-null Description, because the key bytes are derived from
        // Description and Weight.
        if (cryptoInfo == null)
        {
            throw new ArgumentNullException("cryptoInfo");
        }
        if (cryptoInfo.Description == null)
        {
            throw new InvalidOperationException("You must provide an encryption key when trying encrypt a password");
        }
        // A null password is treated as empty, so the UTF-8 encryption still runs and yields a
        // result.
        if (password == null)
        {
            password = "";
        }
        byte[] key = DeriveKeyBytes(cryptoInfo.Description, cryptoInfo.Weight);
        byte[] data = Encoding.UTF8.GetBytes(password);
        return EncryptData(cryptoInfo, key, data, mode);
    }
    /// <summary>
    /// Validates in design-time mode with the flag set to true, and returns only the message that
    /// ValidateLicense fills through ref; the license object is dropped.
    /// </summary>
    public virtual string ReadLicenseKey(string licenseKey)
    {
        string message = null;
        ValidateLicense(licenseKey, LicenseUsageMode.Designtime, true, ref message);
        return message;
    }
    public virtual void SaveLicenseForType(Type type, LicenseDetails license)
    {
        if (license == null)
        {
            throw new ArgumentNullException("License");
        }
        // Creates or overwrites the per-type file next to the type's assembly directory.
        string path = GetLicenseFilePath(LicenseManager.CurrentContext, type);
        WriteLicenseFileText(path, license.LicenseKey);
    }
    public virtual LicenseDetails LoadLicenseForType(Type type, string licenseKey)
    {
        // Only a key that parses to a non-null license is saved; an invalid key returns null and
        // leaves any existing file unchanged.
        LicenseDetails license = ParseLicense(licenseKey);
        if (license != null)
        {
            SaveLicenseForType(type, license);
        }
        return license;
    }
    public virtual void SaveLicenseToFile(string fileName, LicenseDetails license)
    {
        if (license == null)
        {
            throw new ArgumentNullException("License");
        }
        // A null type resolves the shared cache directory rather than a type-specific one.
        string directory = GetLicenseCacheName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        WriteLicenseFileText(path, license.LicenseKey);
    }
    public virtual LicenseDetails LoadLicenseFromFile(string fileName, string licenseKey)
    {
        LicenseDetails license = ParseLicense(licenseKey);
        if (license != null)
        {
            SaveLicenseToFile(fileName, license);
        }
        return license;
    }
    public virtual void DeleteLicenseForType(Type type)
    {
        string path = GetLicenseFilePath(LicenseManager.CurrentContext, type);
        CryptoUtil.DeleteFileSafely(path);
    }
    public virtual void DeleteLicenseFile(string fileName)
    {
        string directory = GetLicenseCacheName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        CryptoUtil.DeleteFileSafely(path);
    }
    /// <summary>
    /// Uses the current context's usage mode and discards the validation message.
    /// </summary>
    public LicenseDetails ParseLicense(string licenseKey)
    {
        string message = null;
        return ValidateLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref message);
    }
    public LicenseDetails RegisterLicense(string xml, string licenseKey)
    {
        // Replaces the shared config first, so parsing runs against the config built from this
        // XML.
        ResetLicenseState(xml);
        return ParseLicense(licenseKey);
    }
    public virtual LicenseDetails GetLicense(string fileName)
    {
        string directory = GetLicenseCacheName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        // A missing file gives a null key, which is passed on to ParseLicense.
        string licenseKey = ReadLicenseFileText(path);
        return ParseLicense(licenseKey);
    }
    public LicenseDetails RegisterLicenseFile(string xml, string fileName)
    {
        ResetLicenseState(xml);
        return GetLicense(fileName);
    }
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        LicenseDetails license = null;
        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            // Any exception while reading the saved key is swallowed, so the file lookup below
            // still runs.
            try
            {
                string savedKey = context.GetSavedLicenseKey(type, null);
                license = ValidateLicense(savedKey, context, type);
            }
            catch
            {
            }
        }
        // Reached in design-time mode, and also at runtime when the saved key is absent or
        // invalid.
        if (license == null)
        {
            string fileKey = ReadLicenseFileText(GetLicenseFilePath(context, type));
            license = ValidateLicense(fileKey, context, type);
        }
        // With allowExceptions false, a failed lookup returns null instead of throwing.
        if (license == null & allowExceptions)
        {
            throw new LicenseException(type, instance, "Please enter a valid Blue Zoo license");
        }
        return license;
    }
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseDetails GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        if (assembly == null)
        {
            // A null assembly returns null before any resource is read.
            return null;
        }
        string licenseKey = CryptoUtil.LoadResourceValue(assembly, type);
        return ValidateLicense(licenseKey, context, type);
    }
    /// <summary>
    /// Encrypt license message
    /// </summary>
    protected internal virtual string EncryptWithDes(byte[] data, EncodingKind encoding)
    {
        // DES.Create defaults to CBC mode with PKCS7 padding, so an 8-byte input yields 16 bytes
        // of ciphertext before encoding.
        DES des = DES.Create();
        des.Key = desKey;
        des.IV = desIv;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        return CryptoUtil.EncodeBytes(encrypted, encoding);
    }
    /// <summary>
    /// Decrypt license message
    /// </summary>
    protected internal virtual byte[] DecryptLicenseBlob(string encryptedText, EncodingKind encoding)
    {
        // Reverses EncryptWithDes: decode with the same EncodingKind, then decrypt with the same
        // key and IV. A wrong key or corrupt text makes TransformFinalBlock throw
        // CryptographicException.
        byte[] data = CryptoUtil.DecodeBytes(encryptedText, encoding);
        DES des = DES.Create();
        des.IV = desIv;
        des.Key = desKey;
        return des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
    }
    private static byte[] PadKey(byte[] key)
    {
        // A 7-byte key gets a trailing zero byte to reach the 8 bytes DES requires; keys of any
        // other length are returned as they are.
        if (key.Length == 7)
        {
            byte[] padded = new byte[CryptoUtil.Identity(8)];
            Array.Copy(key, 0, padded, 0, key.Length);
            return padded;
        }
        return key;
    }
    internal static void PopulateLicenseData(SharedReportConfig config)
    {
        // The derived key must have at least 7 bytes for the IV copy below.
        byte[] key = PadKey(DeriveKeyBytes(config.Description, config.Weight));
        // The IV is the key's first seven bytes plus a zero eighth byte, because the new array
        // starts zeroed.
        byte[] iv = new byte[CryptoUtil.Identity(8)];
        Array.Copy(key, 0, iv, 0, 7);
        DES des = DES.Create();
        des.Key = desKey;
        des.IV = iv;
        // When the padded key is 8 bytes, PKCS7 padding makes this ciphertext 16 bytes, so Weight
        // must be at most 16 or Array.Copy throws.
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(key, 0, key.Length);
        byte[] truncated = new byte[CryptoUtil.Identity(config.Weight)];
        Array.Copy(encrypted, 0, truncated, 0, config.Weight);
        // When Weight is 7, the truncated block is padded to 8 bytes; other lengths are kept.
        truncated = PadKey(truncated);
        // Signature signs the padded derived key, and Key signs its truncated ciphertext, both
        // with the config's signing provider.
        config.Signature = CryptoUtil.SignData(config.SigningProvider, key);
        config.Key = CryptoUtil.SignData(config.SigningProvider, truncated);
    }
    protected virtual string ReadLicenseFileText(string path)
    {
        StreamReader reader = default(StreamReader);
        string licenseKey = null;
        Stream stream;
        string message;
        try
        {
            // A missing file is not an error: the key stays null.
            if (File.Exists(path))
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                reader = new StreamReader(stream);
                // Only the first line is read, matching the single line that WriteLicenseFileText
                // writes.
                licenseKey = reader.ReadLine();
                reader.Close();
            }
        }
        catch (Exception ex)
        {
            // Errors are rethrown unless CryptoUtil.SuppressErrors is set; in that case they are
            // logged and the method returns whatever was read so far.
            if (!CryptoUtil.SuppressErrors)
            {
                throw;
            }
            else
            {
                message = string.Format(LicenseMessages.ReadErrorFormat, ex.Message, path);
                LogLicenseEvent(LicenseMessages.ReadErrorLogTitle, message);
            }
        }
        return licenseKey;
    }
    protected virtual void WriteLicenseFileText(string path, string licenseKey)
    {
        Stream stream = default(Stream);
        StreamWriter writer = default(StreamWriter);
        string directory, message;
        try
        {
            directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // FileMode.Create truncates any existing file, and FileShare.None blocks other readers
            // while the key is written.
            stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            writer = new StreamWriter(stream);
            writer.WriteLine(licenseKey);
            writer.Close();
        }
        catch (Exception ex)
        {
            // Error handling matches ReadLicenseFileText: rethrow unless errors are suppressed,
            // else log and continue.
            if (!CryptoUtil.SuppressErrors)
            {
                throw;
            }
            else
            {
                message = string.Format(LicenseMessages.WriteErrorFormat, ex.Message, path);
                LogLicenseEvent(LicenseMessages.WriteErrorLogTitle, message);
            }
        }
    }
    protected virtual string GetLicenseCacheName(LicenseContext context, Type type)
    {
        return CryptoUtil.ResolveAssemblyDirectory(context, type);
    }
    protected virtual string GetLicenseFilePath(LicenseContext context, Type type)
    {
        string directory = GetLicenseCacheName(context, type);
        // The name is appended to the directory string with a dot, not a path separator. For
        // example, "C:\App" and type "Ns.Widget" give "C:\App.Ns.Widget.License". The type must be
        // non-null here.
        return string.Format("{0}.{1}.License", directory, type.FullName);
    }
    protected virtual void LogLicenseEvent(string titleFormat, string message)
    {
        // Falls back to the default name when no config has been registered yet.
        string productName = (currentLicenseData != null) ? currentLicenseData.Label : LicenseMessages.DefaultProductName;
        CryptoUtil.WriteTrace(string.Format(titleFormat, productName), message);
    }
}
/// <summary>
/// Turns a license key plus a server id into LicenseTerms, or returns null when the key does not
/// parse or does not belong to that server.
/// </summary>
internal class LicenseLookupService : ClientSettingsProvider
{
    private readonly LicenseManagerProvider licenseProvider;
    private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings appSettings;
    private readonly string productName = (@"ManicTime");
    public LicenseLookupService(LicenseManagerProvider licenseProvider, Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings appSettings)
    {
        this.licenseProvider = licenseProvider;
        this.appSettings = appSettings;
    }
    public LicenseTerms GetLicenseStatus(string serverId, string licenseKey)
    {
        // The month boundary against which expiry is judged.
        System.DateOnly startOfMonth = Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettingsSnapshotExtensions.Get<System.DateOnly>(appSettings.GetSnapshot(), @"StartOfMonth");
        // Passes the fixed product string as the XML, so each call replaces the shared config in
        // the singleton provider.
        LicenseDetails license = licenseProvider.RegisterLicense(productName, licenseKey);
        if (license == null)
        {
            return null;
        }
        LicenseLookupService.LicenseRecord record = new LicenseLookupService.LicenseRecord(license.LicenseName);
        // The record's three-character product code must equal the server id's hash bucket,
        // left-padded to three characters.
        bool matches = record.ProductCode == CryptoUtil.HashToBucket(serverId).PadLeft(3, (char)IntConstants.ywt(21));
        if (!matches)
        {
            return null;
        }
        // The first argument is true when expiry falls before the configured start of month; the
        // key itself is passed on only as a hash.
        return new LicenseTerms(record.ExpiryDate < startOfMonth, record.ExpiryDate, record.SeatCount, Oblatix.ManicTime.Server.Licensing.LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }
    private class LicenseRecord
    {
        private readonly string productCode;
        private readonly System.DateOnly expiryDate;
        private readonly int? seatCount;
        public string ProductCode
        {
            get
            {
                return productCode;
            }
        }
        public System.DateOnly ExpiryDate
        {
            get
            {
                return expiryDate;
            }
        }
        public int? SeatCount
        {
            get
            {
                return seatCount;
            }
        }
        /// <summary>
        /// Layout of the license name: characters 0 to 2 are the product code and 3 to 5 the expiry
        /// offset. A seat count is read only when the length equals the configured value. A name
        /// shorter than six characters throws ArgumentOutOfRangeException.
        /// </summary>
        public LicenseRecord(string licenseName)
        {
            productCode = licenseName.Substring(0, 3);
            // Expiry is January 1 of a configured year plus the decoded number of days.
            expiryDate = new System.DateOnly(IntConstants.ywt(22), 1, 1).AddDays(DecodeDays(licenseName.Substring(3, 3)));
            int? seats;
            if (licenseName.Length != IntConstants.ywt(23))
            {
                seats = null;
            }
            else
            {
                seats = new int?(DecodeSeats(licenseName.Substring(IntConstants.ywt(24), 4)));
            }
            seatCount = seats;
        }
        /// <summary>
        /// Reads the first three decoded bytes as base-23 digits, most significant first. For
        /// example, digits 1, 2, 3 give 1*529 + 2*23 + 3 = 578 days.
        /// </summary>
        private static int DecodeDays(string text)
        {
            byte[] digits = HexDecoder.DecodeHex(text);
            return digits[0] * 23 * 23 + digits[1] * 23 + digits[2];
        }
        /// <summary>
        /// Same base-23 scheme over four digits. For example, digits 0, 0, 1, 5 give 1*23 + 5 = 28
        /// seats.
        /// </summary>
        private static int DecodeSeats(string text)
        {
            byte[] digits = HexDecoder.DecodeHex(text);
            return digits[0] * 23 * 23 * 23 + digits[1] * 23 * 23 + digits[2] * 23 + digits[3];
        }
    }
}
internal class LicensingModule : Autofac.Module
{
    /// <summary>
    /// Both types are singletons. LicenseLookupService is exposed only as ClientSettingsProvider,
    /// so it resolves through that type and not its own.
    /// </summary>
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        Autofac.RegistrationExtensions.RegisterType<LicenseManagerProvider>(builder).SingleInstance();
        Autofac.RegistrationExtensions.RegisterType<LicenseLookupService>(builder).As<ClientSettingsProvider>().SingleInstance();
    }
}
/// <summary>
/// Format strings for file-error logging. The read and write error formats take the exception
/// message at {0} and the path at {1}. The log titles take the product name at {0}.
/// </summary>
internal static class LicenseMessages
{
    public static string ReadErrorFormat;
    public static string ReadErrorLogTitle;
    public static string StatusFormat;
    public static string WarningFormat;
    public static string DefaultProductName;
    public static string WriteErrorFormat;
    public static string WriteErrorLogTitle;
    static LicenseMessages()
    {
        ReadErrorFormat = string.Empty;
        ReadErrorLogTitle = string.Empty;
        StatusFormat = string.Empty;
        WarningFormat = string.Empty;
        DefaultProductName = string.Empty;
        WriteErrorFormat = string.Empty;
        WriteErrorLogTitle = string.Empty;
    }
}
