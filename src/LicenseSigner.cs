/*
 * Produces signed license text: the user data is wrapped under the key "_", serialized to BSON,
 * signed with the private key, and written as optional "# " comment lines followed by two ">>"
 * blocks of base64, data first and signature second. LicenseValidator reads this exact layout and
 * reuses CreateSerializer, so the key, the block order and the converters must stay in step
 * between the two classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using Rebex.Security.Cryptography;

internal class LicenseSigner
{
	private readonly AsymmetricPrivateKey privateKey;

	public LicenseSigner(AsymmetricPrivateKey pki)
	{
		AsymmetricPrivateKey key = pki;
		if (key == null)
		{
			throw new ArgumentNullException("pki");
		}
		privateKey = key;
	}

	/// <summary>
	/// The stream, byte and path constructors load the key through jfz or jgf with an optional
	/// password.
	/// </summary>
	public LicenseSigner(Stream keyStream, string password = null)
	{
		privateKey = new AsymmetricPrivateKey();
		privateKey.jfz(keyStream, password);
	}

	public LicenseSigner(byte[] keyBytes, string password = null)
	{
		using MemoryStream keyStream = new MemoryStream(keyBytes);
		privateKey = new AsymmetricPrivateKey();
		privateKey.jfz(keyStream, password);
	}

	public LicenseSigner(string keyPath, string password = null)
	{
		privateKey = new AsymmetricPrivateKey();
		privateKey.jgf(keyPath, password);
	}

	public void WriteLicense(object userData, TextWriter writer, params string[] comments)
	{
		byte[] data = SerializeUserData(userData);
		byte[] signature = this.SignData(data);
		string[] array = comments;
		// Each comment is split on CR and LF with empty pieces dropped, so "a\r\n\r\nb" writes "#
		// a" and "# b"; every comment line thus starts with "# " and comes before the first block.
		foreach (string item in array.SelectMany((string line) => line.Split(new char[2] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)))
		{
			writer.Write("# ");
			writer.WriteLine(item);
		}
		WriteBlock(data, writer);
		WriteBlock(signature, writer);
	}

	private void WriteBlock(byte[] data, TextWriter writer)
	{
		writer.WriteLine(">>");
		string text = Convert.ToBase64String(data);
		int num = 0;
		while (num < text.Length)
		{
			// The base64 text is wrapped at 76 characters: 100 characters give a 76-character
			// line, then num becomes 76 and the remaining 24 characters form the last line. Empty
			// data writes only the ">>" marker.
			writer.WriteLine((num + 76 >= text.Length) ? text.Substring(num) : text.Substring(num, 76));
			num += 76;
		}
	}

	/// <summary>
	/// Disposing the StreamWriter flushes it and also closes the caller's output stream.
	/// </summary>
	public void WriteLicenseTo(object userData, Stream output, params string[] comments)
	{
		using StreamWriter tw = new StreamWriter(output);
		WriteLicense(userData, tw, comments);
	}

	public string ToLicenseString(object userData, params string[] comments)
	{
		using StringWriter stringWriter = new StringWriter();
		WriteLicense(userData, stringWriter, comments);
		return stringWriter.ToString();
	}

	private static byte[] SerializeUserData(object userData)
	{
		if (userData == null)
		{
			throw new ArgumentNullException("userData");
		}
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary.Add("_", userData);
		using MemoryStream stream = new MemoryStream();
		using (BsonDataWriter jsonWriter = new BsonDataWriter(stream))
		{
			CreateSerializer().Serialize(jsonWriter, dictionary);
		}
		return stream.ToArray();
	}

	private byte[] SignData(byte[] data)
	{
		using AsymmetricKeyAlgorithm asymmetricKeyAlgorithm = new AsymmetricKeyAlgorithm();
		asymmetricKeyAlgorithm.ImportKey(privateKey);
		return asymmetricKeyAlgorithm.SignMessage(data);
	}

	internal static JsonSerializer CreateSerializer()
	{
		return new JsonSerializer
		{
			Converters = 
			{
				new VersionConverter()
			}
		};
	}
}
