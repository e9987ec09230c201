/*
 * On non-Windows hosts, stores ASP.NET Core data protection keys as AES-encrypted XML files in a
 * subfolder of the app data directory. The key manager's own XML encryptor is NullXmlEncryptor, so
 * element encryption comes from XmlEncryptionHelper, whose key and IV must be set before any read
 * or write. Reading decrypts every top-level .xml file in that folder, and it deletes and skips
 * any file that cannot be decrypted or parsed.
 */
using System.Xml.Linq;
using Autofac;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

internal static class DataProtectionSetup
{
	public static void RegisterKeyRepository(this IServiceCollection services, IContainer container)
	{
		// On Windows nothing is registered here, so key storage is left to whatever else is
		// configured.
		if (OperatingSystem.IsWindows())
		{
			return;
		}
			
		services.AddDataProtection().AddKeyManagementOptions(options =>
		{
			options.XmlEncryptor = new NullXmlEncryptor();
			// The repository comes from the Autofac container rather than from this service
			// collection.
			options.XmlRepository = container.Resolve<FileXmlRepository>();
		});
	}
}

internal class FileXmlRepository(
	IGlobalAppSettingsSnapshot settings,
	ILoggerFactory loggerFactory) : IXmlRepository
{
	/// <summary>
	/// Log entries appear under the ManicTimeAuthenticationModule category.
	/// </summary>
	private readonly ILogger _log = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();

	public IReadOnlyCollection<XElement> GetAllElements()
	{
		var dir = GetDir();
		// The folder is created only by StoreElement, so before the first key is stored this
		// returns an empty collection.
		if (!dir.Exists) return [];

		var files = dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly);
		// LoadElement returns null for unreadable files, after deleting them, and the filter drops
		// those entries.
		return files.Select(ToXElement).Where(x => x is not null).Cast<XElement>().ToArray();

		XElement? ToXElement(FileSystemInfo x) => LoadElement(x.FullName);
	}

	public void StoreElement(XElement xElement, string friendlyName)
	{
		if (xElement is null) throw new ArgumentNullException(nameof(xElement));
		// A null or empty name is rejected, and every character must pass Valid, so "key-1f2e" is
		// accepted.
		if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(Valid))
			throw new InvalidOperationException($"Friendly name '{friendlyName}' is not allowed");

		var dir = GetDir();
		// ReSharper disable once LocalizableElement
		var filename = Path.Combine(dir.FullName, $"{friendlyName}.xml");
		if (!dir.Exists) dir.Create();
		_log.LogInformation($"Saving a new element named `{friendlyName}` to {filename}");
		// An existing file with the same name is overwritten.
		File.WriteAllBytes(filename, XmlEncryptionHelper.EncryptXml(xElement));
	}

	private XElement? LoadElement(string filename)
	{
		try
		{
			return XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(filename));
		}
		catch (Exception e)
		{
			_log.LogError(e, "Deleting unreadable application secret element `{Element}`", filename);
			File.Delete(filename);
		}

		return null;
	}


	private DirectoryInfo GetDir()
	{
		return new DirectoryInfo(Path.Combine(settings.DataDir(), "AspNetCoreDataProtection"));
	}

	private static bool Valid(char x) =>
		char.IsLetterOrDigit(x) ||
		char.IsWhiteSpace(x) ||
		char.IsPunctuation(x) ||
		x == '-' ||
		x == '_' ||
		x == '@' ||
		x == '(' ||
		x == ')';
}
