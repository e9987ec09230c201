/*
 * Static helpers that turn bytes into hex, Base32 and Base64-in-XML text and back, write and read
 * RSA keys as XML, sign and verify data, and protect data with a symmetric algorithm whose Key and
 * IV travel RSA-encrypted. The symmetric path needs a fixed order: PackageSymmetricKey produces a
 * Base64 string, and UnpackSymmetricKey must load it with the matching RSA private key before
 * SerializeEncryptedTable output or EncryptString output can be decrypted. Other helpers read a
 * string from an embedded resource, delete files, write trace lines and compute string and byte
 * hashes. Two static flags are shared state: SuppressErrors governs DeleteFileSafely and
 * PreferDefaultProvider governs CreateRsaProvider. All literal strings and most integers come from
 * lookups in StringConstantTable and IntConstants.
 */
#define TRACE

using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Collections;
using System.Xml;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;


internal static class CryptoUtil
{
	/// <summary>
	/// Shared by every caller and read only by DeleteFileSafely: true, the default, turns a delete
	/// failure into a trace line, while false rethrows it.
	/// </summary>
	public static bool SuppressErrors
	{
		get { return m_SuppressErrors; }
		set { m_SuppressErrors = value; }
	}
	private static bool m_SuppressErrors = true;

	/// <summary>
	/// Read only by CreateRsaProvider: false, the default, makes it try a provider built from the
	/// key size alone before the machine-key-store fallback, and true skips that first attempt.
	/// </summary>
	public static bool PreferDefaultProvider
	{
		get { return m_PreferDefaultProvider; }
		set { m_PreferDefaultProvider = value; }
	}
	private static bool m_PreferDefaultProvider = false;

	#region String helpers

	/// <summary>
	/// A null value hashes as 0. The C# remainder keeps the sign of the hash, so Math.Abs makes the
	/// bucket number non-negative before it is formatted with the invariant culture.
	/// </summary>
	public static string HashToBucket (string value)
	{
		int hashValue = value == null ? 0 : GetFNV1HashCode (value);
		hashValue = Math.Abs (hashValue % IntConstants.Get (25));
		return hashValue.ToString (CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Builds a copy of text without any character that occurs in characters. A null text returns
	/// null, and an empty characters string returns an unchanged copy.
	/// </summary>
	public static string RemoveCharacters (string text, string characters)
	{
		if (text == null)
			return null;

		StringBuilder sb = new StringBuilder ();
		for (int i = 0; i < text.Length; i++)
		{
			if (characters.IndexOf (text [i], 0) >= 0)
				continue;

			sb.Append (text [i]);
		}
		return sb.ToString ();
	}

	#endregion

	#region XML Helper functions

	/// <summary>
	/// Characters from a table entry are stripped from the element text before Base64 decoding, so
	/// they may appear in the stored text without breaking Convert.FromBase64String.
	/// </summary>
	public static byte [] ReadBase64Element (XmlReader reader)
	{
		string data = reader.ReadElementString ();
		return Convert.FromBase64String (RemoveCharacters (data, StringConstantTable.Get (27874)));
	}

	public static byte [] ReadNamedBase64Element (XmlReader reader, string name)
	{
		string data = reader.ReadElementString (name);
		return Convert.FromBase64String (RemoveCharacters (data, StringConstantTable.Get (27897)));
	}

	public static void WriteBase64Element (XmlWriter writer, string element, byte [] contents)
	{
		writer.WriteElementString (element, Convert.ToBase64String (contents));
	}

	/// <summary>
	/// The modulus and exponent are always written; the six private fields follow only when
	/// includePrivateParameters is true. ReadRsaParameters accepts the child elements in any order.
	/// </summary>
	public static void WriteRsaParameters (RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
	{
		RSAParameters parameters = rsa.ExportParameters (includePrivateParameters);

		writer.WriteStartElement (elementName);

		WriteBase64Element (writer, StringConstantTable.Get (27895), parameters.Modulus);
		WriteBase64Element (writer, StringConstantTable.Get (27900), parameters.Exponent);

		if (includePrivateParameters)
		{
			WriteBase64Element (writer, StringConstantTable.Get (27791), parameters.P);
			WriteBase64Element (writer, StringConstantTable.Get (27777), parameters.Q);
			WriteBase64Element (writer, StringConstantTable.Get (27802), parameters.DP);
			WriteBase64Element (writer, StringConstantTable.Get (27807), parameters.DQ);
			WriteBase64Element (writer, StringConstantTable.Get (27779), parameters.InverseQ);
			WriteBase64Element (writer, StringConstantTable.Get (27792), parameters.D);
		}

		writer.WriteEndElement ();
	}

	public static void ReadRsaParameters (RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
	{
		RSAParameters parameters = new RSAParameters ();

		reader.ReadStartElement (elementName);
		// Dispatches each child on name length, then on one character, then on a full-name
		// comparison where needed. Fields with no matching element stay null for ImportParameters,
		// and a repeated element overwrites the earlier value.
		while (reader.IsStartElement ())
		{
			string name = reader.Name;
			if (name != null)
			{
				int length = name.Length;
				if (length == IntConstants.Get (2))
				{
					char first = name [0];
					if (first == IntConstants.Get (15))
					{
						parameters.D = ReadBase64Element (reader);
						continue;
					}
					if (first == IntConstants.Get (13))
					{
						parameters.P = ReadBase64Element (reader);
						continue;
					}
					if (first == IntConstants.Get (28))
					{
						parameters.Q = ReadBase64Element (reader);
						continue;
					}
				}
				else if (length == IntConstants.Get (18))
				{
					char second = name [1];
					if (second == IntConstants.Get (13))
					{
						parameters.DP = ReadBase64Element (reader);
						continue;
					}
					if (second == IntConstants.Get (28))
					{
						parameters.DQ = ReadBase64Element (reader);
						continue;
					}
				}
				else if (length == IntConstants.Get (7))
				{
					if (name == StringConstantTable.Get (27794))
					{
						parameters.Modulus = ReadBase64Element (reader);
						continue;
					}
				}
				else if (length == IntConstants.Get (16))
				{
					char first = name [0];
					if (first == IntConstants.Get (26))
					{
						if (name == StringConstantTable.Get (27818))
						{
							parameters.Exponent = ReadBase64Element (reader);
							continue;
						}
					}
					else if (first == IntConstants.Get (27))
					{
						if (name == StringConstantTable.Get (27813))
						{
							parameters.InverseQ = ReadBase64Element (reader);
							continue;
						}
					}
				}
			}
			// Reached by any child element that no branch consumed, so the error names the element
			// that was rejected.
			throw new InvalidOperationException (string.Format (StringConstantTable.Get (27826), reader.Name));
		}
		reader.ReadEndElement ();
		rsa.ImportParameters (parameters);
	}

	/// <summary>
	/// A separator string goes before every byte whose index is a nonzero multiple of the group
	/// size, so no separator leads or trails the output.
	/// </summary>
	public static string FormatHexBytes (byte [] buffer)
	{
		StringBuilder sb = new StringBuilder ();
		for (int i = 0; i < buffer.Length; i++)
		{
			if (i > 0)
			{
				if (i % IntConstants.Get (18) == 0)
				{
					sb.Append (StringConstantTable.Get (27998));
				}
			}
			sb.Append (buffer [i].ToString (StringConstantTable.Get (27984), CultureInfo.InvariantCulture));
		}
		return sb.ToString ();
	}

	public static byte [] ParseHexBytes (string data)
	{
		// RemoveCharacters returns null for null data, and that null fails the check below, so
		// null input throws FormatException rather than NullReferenceException.
		string inStr = RemoveCharacters (data, StringConstantTable.Get (27989));
		if (inStr == null || inStr.Length % IntConstants.Get (18) != 0)
			throw new FormatException (StringConstantTable.Get (28011));

		byte [] result = new byte [Identity (inStr.Length / IntConstants.Get (18))];
		for (int s = 0, bufferIndex = 0; s < inStr.Length; s += IntConstants.Get (18), bufferIndex++)
		{
			result [bufferIndex] = byte.Parse (inStr.Substring (s, IntConstants.Get (18)), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
		}
		return result;
	}

	/// <summary>
	/// Converts byte [] to Base32 string
	/// </summary>
	public static string EncodeBase32 (byte [] bytes)
	{
		StringBuilder base32 = new StringBuilder ();
		// bitOffset tracks where the next digit starts within the current byte. Each branch reads
		// one digit and moves bitOffset, advancing i only when the current byte is used up.
		int bitOffset = IntConstants.Get (30);
		int i = 0;

		while (i < bytes.Length)
		{
			byte digit;
			// The first branch takes a digit that may span into the next byte and ORs in that
			// byte's high bits unless the input has ended. The second takes one that ends exactly
			// on a byte boundary. The third takes one that lies wholly inside the current byte
			// without consuming it.
			if (bitOffset > IntConstants.Get (16))
			{
				digit = (byte) (bytes [i++] >> (bitOffset - IntConstants.Get (30)));
				if (i != bytes.Length)
					digit = (byte) (((byte) (bytes [i] << (IntConstants.Get (32) - bitOffset)) >> IntConstants.Get (20)) | digit);
				bitOffset -= IntConstants.Get (20);
			}
			else if (bitOffset == IntConstants.Get (16))
			{
				digit = (byte) (bytes [i++] >> IntConstants.Get (20));
				bitOffset -= IntConstants.Get (20);
			}
			else
			{
				digit = (byte) ((byte) (bytes [i] << (IntConstants.Get (16) - bitOffset)) >> IntConstants.Get (20));
				bitOffset += IntConstants.Get (30);
			}

			base32.Append (StringConstantTable.Get (28020) [digit]);

			// Adds a separator character whenever the next output position falls on the grouping
			// interval.
			int length = base32.Length + 1;
			if (length > 0 && length % IntConstants.Get (30) == 0)
				base32.Append ((char) IntConstants.Get (33));
		}

		// Drops a separator left at the very end, so grouped output never ends with one.
		if (base32.Length > 0 && base32 [base32.Length - 1] == IntConstants.Get (33))
			base32.Remove (base32.Length - 1, 1);

		return base32.ToString ();
	}

	/// <summary>
	/// Converts Base32 string to byte array
	/// </summary>
	public static byte [] DecodeBase32Bytes (string base32)
	{
		// Strips separator characters and uppercases the text, so grouped or lowercase input
		// decodes the same way.
		base32 = RemoveCharacters (base32, StringConstantTable.Get (27927));
		base32 = base32.ToUpper ();

		// The output length is the character count scaled by integer division, so leftover bits at
		// the end are discarded.
		byte [] bytes = new byte [base32.Length * IntConstants.Get (30) / IntConstants.Get (16)];

		// Short input yields a single byte built from the first two characters. After stripping,
		// empty or one-character input makes the indexing here or at the next step throw
		// IndexOutOfRangeException.
		if (base32.Length < IntConstants.Get (20))
		{
			bytes [0] = (byte) (StringConstantTable.Get (27949).IndexOf (base32 [0]) | StringConstantTable.Get (27949).IndexOf (base32 [1]) << IntConstants.Get (30));
			return bytes;
		}

		// IndexOf returns -1 for a character outside the alphabet, and that -1 is ORed into the
		// buffer unchanged.
		int buffer = StringConstantTable.Get (27949).IndexOf (base32 [0]) | StringConstantTable.Get (27949).IndexOf (base32 [1]) << IntConstants.Get (30);
		int index = IntConstants.Get (18);
		int bitCount = IntConstants.Get (23);

		// buffer holds pending bits with the oldest in the low positions. Each pass emits the low
		// eight bits, shifts them out, then pulls further characters in above the pending bits
		// until enough are buffered or the input runs out.
		for (int i = 0; i < bytes.Length; i++)
		{
			bytes [i] = (byte) buffer;
			buffer >>= IntConstants.Get (16);
			bitCount -= IntConstants.Get (16);

			for (; bitCount < IntConstants.Get (16) && index < base32.Length; bitCount += IntConstants.Get (30))
			{
				buffer |= StringConstantTable.Get (27949).IndexOf (base32 [index++]) << bitCount;
			}
		}

		return bytes;
	}

	/// <summary>
	/// Any kind other than Base32 falls through to hex, and DecodeBytes makes the same choice, so
	/// matching kinds round-trip through one codec.
	/// </summary>
	public static string EncodeBytes (byte [] data, EncodingKind kind)
	{
		if (kind == EncodingKind.Base32)
			return EncodeBase32 (data);

		return FormatHexBytes (data);
	}

	public static byte [] DecodeBytes (string data, EncodingKind kind)
	{
		if (kind == EncodingKind.Base32)
			return DecodeBase32Bytes (data);

		return ParseHexBytes (data);
	}
	#endregion

	#region RSA and symmetric helpers

	/// <summary>
	/// Any exception from the first constructor is swallowed, leaving rsa null so that the fallback
	/// runs.
	/// </summary>
	public static RSACryptoServiceProvider CreateRsaProvider ()
	{
		RSACryptoServiceProvider rsa = null;

		if (m_PreferDefaultProvider == false)
		{
			try
			{
				rsa = new RSACryptoServiceProvider (IntConstants.Get (34));
			}
			catch { }
		}

		if (rsa == null)
		{
			// Check for windows
			if (!RuntimeInformation.IsOSPlatform (OSPlatform.Windows))
			{
				throw new InvalidOperationException (StringConstantTable.Get (28108));
			}

			// The fallback runs only on Windows; other platforms get InvalidOperationException.
			CspParameters cspParameters = new CspParameters ();
			cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
			rsa = new RSACryptoServiceProvider (IntConstants.Get (34), cspParameters);
		}
		return rsa;
	}

	/// <summary>
	/// Hashes data with SHA-1 and signs that hash. VerifyData repeats the same hash, so a signature
	/// from SignData verifies there only against identical bytes and the matching public key.
	/// </summary>
	public static byte [] SignData (RSACryptoServiceProvider rsa, byte [] data)
	{
		SHA1 sh = SHA1.Create ();
		byte [] hash = sh.ComputeHash (data);
		return rsa.SignHash (hash, null);
	}

	public static bool VerifyData (RSACryptoServiceProvider rsa, byte [] data, byte [] sig)
	{
		SHA1 sh = SHA1.Create ();
		byte [] hash = sh.ComputeHash (data);
		return rsa.VerifyHash (hash, null, sig);
	}

	/// <summary>
	/// The output is [length][encrypted Key][length][encrypted IV], Base64-encoded. Each length is
	/// written from BitConverter bytes in machine byte order, and both parts use RSA with PKCS#1
	/// v1.5 padding because fOAEP is false.
	/// </summary>
	public static string PackageSymmetricKey (RSACryptoServiceProvider rsa, SymmetricAlgorithm mac)
	{
		MemoryStream stream = new MemoryStream ();
		byte [] iv, key;
		int sizeK, sizeIV;

		key = rsa.Encrypt (mac.Key, false);
		iv = rsa.Encrypt (mac.IV, false);
		sizeK = key.Length;
		stream.Write (BitConverter.GetBytes (sizeK), 0, IntConstants.Get (19));
		stream.Write (key, 0, key.Length);
		sizeIV = iv.Length;
		stream.Write (BitConverter.GetBytes (sizeIV), 0, IntConstants.Get (19));
		stream.Write (iv, 0, iv.Length);
		stream.Flush ();
		return Convert.ToBase64String (stream.ToArray ());
	}

	/// <summary>
	/// Reads the layout written by PackageSymmetricKey in the same order. Decrypting needs the
	/// private half of the same RSA key, and the recovered Key and IV replace the ones already in
	/// mac.
	/// </summary>
	public static void UnpackSymmetricKey (RSACryptoServiceProvider rsa, SymmetricAlgorithm mac, string encProps)
	{
		byte [] buffer = Convert.FromBase64String (encProps), key, iv;
		int sizeK, sizeIV;
		MemoryStream stream = new MemoryStream (buffer);
		byte [] header = new byte [IntConstants.Get (19)];

		stream.Read (header, 0, IntConstants.Get (19));
		sizeK = BitConverter.ToInt32 (header, 0);
		key = new byte [sizeK];
		stream.Read (key, 0, sizeK);
		stream.Read (header, 0, IntConstants.Get (19));
		sizeIV = BitConverter.ToInt32 (header, 0);
		iv = new byte [sizeIV];
		stream.Read (iv, 0, iv.Length);
		mac.Key = rsa.Decrypt (key, false);
		mac.IV = rsa.Decrypt (iv, false);
	}

	/// <summary>
	/// Each entry becomes one element named by the key's ToString, holding the value's ToString. A
	/// key that is not a valid XML name makes the writer throw, and a null value throws
	/// NullReferenceException.
	/// </summary>
	public static byte [] SerializeEncryptedTable (SymmetricAlgorithm mac, Hashtable values)
	{
		MemoryStream memStream = new MemoryStream ();
		CryptoStream stream = new CryptoStream (memStream, mac.CreateEncryptor (), CryptoStreamMode.Write);
		XmlTextWriter writer = new XmlTextWriter (stream, Encoding.UTF8);

		writer.WriteStartElement (StringConstantTable.Get (28152));
		IDictionaryEnumerator enumerator = values.GetEnumerator ();
		while (enumerator.MoveNext ())
		{
			DictionaryEntry entry = (DictionaryEntry) enumerator.Current;
			writer.WriteElementString (entry.Key.ToString (), entry.Value.ToString ());
		}
		writer.WriteEndElement ();

		// The writer is flushed before the CryptoStream is closed, because closing writes the
		// final padded block. memStream.ToArray still returns the bytes after the stream is
		// closed.
		writer.Flush ();
		stream.Close ();
		writer.Close ();
		return memStream.ToArray ();
	}

	public static Hashtable DeserializeEncryptedTable (SymmetricAlgorithm mac, byte [] data)
	{
		Hashtable values = new Hashtable ();

		using (MemoryStream stream = new MemoryStream (data))
		using (CryptoStream cs = new CryptoStream (stream, mac.CreateDecryptor (), CryptoStreamMode.Read))
		using (XmlTextReader reader = new XmlTextReader (cs, XmlNodeType.Element, null))
		{
			// DTD processing is prohibited, so a DTD in the decrypted XML throws instead of being
			// processed.
			reader.DtdProcessing = DtdProcessing.Prohibit;
			reader.ReadStartElement (StringConstantTable.Get (28145));
			while (reader.IsStartElement ())
			{
				// Children are keyed by element name, so a repeated name keeps only its last
				// value.
				values [reader.Name] = reader.ReadElementString ();
			}
			reader.ReadEndElement ();
		}
		return values;
	}

	/// <summary>
	/// Each call makes a fresh transform from mac's current Key and IV, so a string decrypts only
	/// with the same Key, IV and settings it was encrypted with.
	/// </summary>
	public static byte [] EncryptString (SymmetricAlgorithm mac, string str)
	{
		var ptext = Encoding.UTF8.GetBytes (str);
		return mac.CreateEncryptor ().TransformFinalBlock (ptext, 0, ptext.Length);
	}

	public static string DecryptString (SymmetricAlgorithm mac, byte [] data)
	{
		var ptext = mac.CreateDecryptor ().TransformFinalBlock (data, 0, data.Length);
		return Encoding.UTF8.GetString (ptext);
	}

	/// <summary>
	/// Tries two resource names built from the assembly name and expects an object array whose
	/// second element is a Hashtable. It returns the value of an entry whose trimmed key starts
	/// with t.FullName, or null when nothing matches.
	/// </summary>
	[Obsolete ("BinaryFormatter is obsolete on .net 5")]
	internal static string LoadResourceValue (Assembly assembly, Type t)
	{
		string assemblyName = assembly.GetName().Name;

		string manifestName = assemblyName + StringConstantTable.Get (28150);

		string result = null;

		Stream stream = assembly.GetManifestResourceStream (manifestName);
		if (stream == null)
		{
			manifestName = assemblyName + StringConstantTable.Get (28036);
			stream = assembly.GetManifestResourceStream (manifestName);
		}

		if (stream != null)
		{
			var formatter = new BinaryFormatter ();
			if (formatter.Deserialize (stream) is object [] values)
			{
				if (values [1] is Hashtable licenseList)
				{
					foreach (DictionaryEntry entry in licenseList)
					{
						if (entry.Key is string key)
						{
							key = key.Trim ();
							// Hashtable enumeration order is unspecified, so when several keys
							// start with the type name, which value is returned is not defined.
							if (key.IndexOf (t.FullName) == 0)
							{
								result = entry.Value as string;
								break;
							}
						}
					}
				}
			}
			stream.Close ();
		}
		return result;
	}

	#endregion

	#region File and trace helpers

	internal static void DeleteFileSafely(string file)
	{
		try
		{
			if (File.Exists(file))
				File.Delete(file);
		}
		catch (Exception ex)
		{
			// A null or missing path never gets here, because File.Exists returns false and
			// nothing is deleted.
			if (!SuppressErrors)
				throw;

			string message = string.Format(CultureInfo.CurrentCulture,
				LicenseMessages.StatusFormat, ex.Message, file);

			WriteTrace(LicenseMessages.WarningFormat, message);
		}
	}

	internal static void WriteTrace (string caption, string text)
	{
		if (!Environment.UserInteractive)
		{
			// Trace.WriteLine carries the Conditional attribute for TRACE, so without the #define
			// at the top of the file this call would be compiled away. Output happens only outside
			// interactive sessions.
			Trace.WriteLine (caption + StringConstantTable.Get (28050) + text);
		}
	}

	#endregion

	#region Helper

	internal static string ResolveAssemblyDirectory (LicenseContext context, Type type)
	{
		string basePath = null;

		// The resolution service supplies the assembly path when the context provides one.
		// Path.GetDirectoryName returns null for a null path, so a failed lookup still reaches the
		// fallback below.
		if (context != null && type != null && context.GetService (typeof (ITypeResolutionService)) is ITypeResolutionService service)
		{
			basePath = service.GetPathOfAssembly (type.Assembly.GetName ());
			basePath = Path.GetDirectoryName (basePath);
		}

		if (basePath == null)
		{
			if (type != null)
				basePath = Path.GetDirectoryName (type.Assembly.Location);
			else
				basePath = AppDomain.CurrentDomain.BaseDirectory;
		}
		return basePath;
	}

	internal static int Identity (int size)
	{
		return size;
	}

	internal static bool ArraysEqual (byte [] left, byte [] right)
	{
		// Reference equality covers both arrays being null or both being the same instance.
		// Otherwise the arrays must match in length and in every byte.
		if (left == right)
			return true;

		if (left == null || right == null)
			return false;

		if (left.Length != right.Length)
			return false;

		for (int i = 0; i < left.Length; i++)
		{
			if (left [i] != right [i])
				return false;
		}

		return true;
	}

	internal static ushort ComputeChecksum (byte [] buffer)
	{
		int hashval = IntConstants.Get (35);
		foreach (var c in buffer)
		{
			// The + binds tighter than ^, so each step is ((hashval << k) + hashval) XOR c.
			// GetFNV1HashCode mixes chars with the same formula.
			hashval = (hashval << IntConstants.Get (30)) + hashval ^ c;
		}
		// The remainder keeps the sign of the hash, so a negative hashval stays negative before
		// the ushort cast.
		hashval %= IntConstants.Get (10);
		return (ushort) hashval;
	}

	/// <summary>
	/// Iterates UTF-16 code units, so a surrogate pair contributes two steps.
	/// </summary>
	private static int GetFNV1HashCode (string data)
	{
		int hashVal = IntConstants.Get (35);
		foreach (var c in data)
			hashVal = (hashVal << IntConstants.Get (30)) + hashVal ^ c;

		return hashVal;
	}

	#endregion
}
