/*
 * Encrypts XElements to bytes and back with AES, using a key and IV held in static fields shared
 * by the whole process. SetKey and SetIv must both be called before EncryptXml or DecryptXml, or
 * those methods throw InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
	private static Func<byte[]>? _key;
	private static Func<byte[]>? _iv;

	internal static void SetKey(byte[] key) => _key = () => key;
	internal static void SetIv(byte[] iv) => _iv = () => iv;

	public static byte[] EncryptXml(XElement root)
	{
		if (_key is null || _iv is null)
		{
			throw new InvalidOperationException("Encryption functions are not set. Call SharedReportsExtensions.SetEncryptionFunctions first.");
		}

		using var aes = Aes.Create();
		using var encryptor = aes.CreateEncryptor(_key(), _iv());
		using var memoryStream = new MemoryStream();

		using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
		{
			root.Save(cryptoStream);
			// Writes the padded final block so that memoryStream holds the complete ciphertext
			// before it is read.
			cryptoStream.FlushFinalBlock();
		}

		return memoryStream.ToArray();
	}

	public static XElement DecryptXml(byte[] data)
	{
		if (_key is null || _iv is null)
		{
			throw new InvalidOperationException("Encryption functions are not set. Call SharedReportsExtensions.SetEncryptionFunctions first.");
		}

		using var aes = Aes.Create();
		using var decryptor = aes.CreateDecryptor(_key(), _iv());
		using var memoryStream = new MemoryStream();
		using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
		cryptoStream.Write(data);
		// A wrong key or corrupt data usually fails here with a CryptographicException, which
		// callers such as LoadElement catch.
		cryptoStream.FlushFinalBlock();
		// The stream is rewound so that XElement.Load parses from the start of the plaintext.
		memoryStream.Position = 0;
		return XElement.Load(memoryStream);
	}
}
