/*
 * Checks license text made by LicenseSigner: it extracts the two base64 blocks that follow ">>"
 * markers, verifies the signature against the configured public keys in turn, and only then
 * deserializes the "_" entry of the BSON data into the requested type. The factories reject a null
 * array or null entries and copy the keys, and the parse methods differ only in where the text
 * comes from and whether the matching key is reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Bson;
using Rebex.Security.Cryptography;

internal class LicenseValidator
{
	internal const string UserDataKey = "_";

	internal const string LicenseDelimiter = ">>";

	private readonly PublicKeyInfo[] publicKeys;

	[Obsolete("Use Validator.Create()")]
	public LicenseValidator(PublicKeyInfo publicKey)
	{
		PublicKeyInfo[] array = new PublicKeyInfo[1];
		int num = 0;
		PublicKeyInfo key = publicKey;
		if (key == null)
		{
			throw new ArgumentNullException("publicKey");
		}
		array[num] = key;
		publicKeys = array;
	}

	private LicenseValidator(PublicKeyInfo[] keys)
	{
		publicKeys = keys;
	}

	public static LicenseValidator FromKeys(params PublicKeyInfo[] keys)
	{
		CheckKeys(keys);
		// ToArray copies the keys, so later edits to the caller's array do not change what this
		// validator uses.
		return new LicenseValidator(keys.ToArray());
	}

	public static LicenseValidator FromKeyBytes(params byte[][] keys)
	{
		CheckKeys(keys);
		return new LicenseValidator((from keyBytes in keys
			select new KeyBlob(keyBytes).cyb()).ToArray());
	}

	public static LicenseValidator FromKeyStreams(params Stream[] keys)
	{
		CheckKeys(keys);
		return new LicenseValidator((from keyStream in keys
			select new KeyBlob(keyStream).cyb()).ToArray());
	}

	/// <summary>
	/// An empty array passes this check; such a validator then fails every license with
	/// ValidationException.
	/// </summary>
	private static void CheckKeys<T>(T[] keys)
	{
		if (keys == null)
		{
			throw new ArgumentNullException("publicKeys");
		}
		if (keys.Any((T key) => (object)key == null))
		{
			throw new ArgumentException("Public key cannot be null");
		}
	}

	public T ParseLicense<T>(string license)
	{
		PublicKeyInfo pki;
		return this.ParseLicense<T>(license, out pki);
	}

	public T ParseLicense<T>(string license, out PublicKeyInfo publicKey)
	{
		// The lookbehind captures each run of non-'>' characters after a ">>", so the leading "# "
		// comment lines are skipped; FromBase64String ignores the line breaks inside a block.
		byte[][] array = (from value in from Match match in new Regex("(?<=\\>\\>)[^\\>]+", RegexOptions.Singleline).Matches(license).Cast<Match>()
				select match.Value
			select Convert.FromBase64String(value)).ToArray();
		// Exactly two blocks are required, data first and signature second; an extra block, or a
		// ">>" inside a comment line, changes the count and fails here.
		if (array.Length != 2)
		{
			throw new FormatException("License parsing failed. Invalid format.");
		}
		byte[] data = array[0];
		byte[] signature = array[1];
		if (!TryVerify(data, signature, publicKeys, out publicKey))
		{
			throw new ValidationException("License validation failed.");
		}
		return DeserializeUserData<T>(data);
	}

	public T ParseLicenseFrom<T>(TextReader reader)
	{
		string license = reader.ReadToEnd();
		return this.ParseLicense<T>(license);
	}

	public T ParseLicenseFrom<T>(TextReader reader, out PublicKeyInfo publicKey)
	{
		string license = reader.ReadToEnd();
		return this.ParseLicense<T>(license, out publicKey);
	}

	private static T DeserializeUserData<T>(byte[] serialized)
	{
		if (serialized == null)
		{
			throw new ArgumentNullException("serialized");
		}
		using MemoryStream stream = new MemoryStream(serialized);
		using BsonDataReader jsonReader = new BsonDataReader(stream);
		IDictionary<string, T> dictionary = LicenseSigner.CreateSerializer().Deserialize<IDictionary<string, T>>(jsonReader);
		// A null result or a missing "_" key is reported as FormatException rather than returning
		// a default value.
		if (dictionary == null || !dictionary.TryGetValue("_", out var value))
		{
			throw new FormatException("Invalid license format");
		}
		return value;
	}

	private static bool VerifySignature(byte[] data, byte[] signature, PublicKeyInfo publicKey)
	{
		using AsymmetricKeyAlgorithm asymmetricKeyAlgorithm = new AsymmetricKeyAlgorithm();
		asymmetricKeyAlgorithm.ImportKey(publicKey);
		return asymmetricKeyAlgorithm.VerifyMessage(data, signature);
	}

	/// <summary>
	/// Keys are tried in array order and the first one that verifies is reported, so when several
	/// keys match the earliest wins; matchingKey is null on failure.
	/// </summary>
	private static bool TryVerify(byte[] data, byte[] signature, PublicKeyInfo[] keys, out PublicKeyInfo matchingKey)
	{
		for (int i = 0; i < keys.Length; i++)
		{
			PublicKeyInfo key = keys[i];
			if (VerifySignature(data, signature, key))
			{
				matchingKey = key;
				return true;
			}
		}
		matchingKey = null;
		return false;
	}
}
