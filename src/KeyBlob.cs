/*
 * Converts SSH, PEM or DER public key data into DER SubjectPublicKeyInfo bytes once, in the
 * constructor, and keeps only that array. Decode chooses a path by the first byte: 0x30 means DER,
 * 0 means an SSH wire blob, and anything else is read as ASCII text and tried as PEM, then SSH2,
 * then one-line OpenSSH. Every SSH path ends in FromSshBlob, and unrecognized formats throw
 * FormatException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;

/// <summary>
/// Public key read from an SSH public key blob or from a public key file: OpenSSH one-line
/// ("ssh-rsa AAAA... comment"), SSH2 ("---- BEGIN SSH2 PUBLIC KEY ----"), PEM
/// ("-----BEGIN PUBLIC KEY-----" or "-----BEGIN RSA PUBLIC KEY-----") or DER SubjectPublicKeyInfo.
/// The key is kept as DER SubjectPublicKeyInfo.
/// </summary>
internal sealed class KeyBlob
{
	private readonly byte[] subjectPublicKeyInfo;

	public KeyBlob(byte[] data)
	{
		if (data == null)
		{
			throw new ArgumentNullException("data");
		}
		subjectPublicKeyInfo = Decode(data);
	}

	/// <summary>
	/// The stream is read to its end and left open.
	/// </summary>
	public KeyBlob(Stream input)
	{
		if (input == null)
		{
			throw new ArgumentNullException("input");
		}
		// Reads from the stream's current position rather than its start, so only the remaining
		// bytes are decoded.
		MemoryStream memoryStream = new MemoryStream();
		input.CopyTo(memoryStream);
		subjectPublicKeyInfo = Decode(memoryStream.ToArray());
	}

	/// <summary>
	/// Returns the key as public key info.
	/// </summary>
	public PublicKeyInfo cyb()
	{
		// Returns a clone so callers cannot change the stored bytes.
		return new PublicKeyInfo((byte[])subjectPublicKeyInfo.Clone());
	}

	private static byte[] Decode(byte[] data)
	{
		if (data.Length == 0)
		{
			throw new FormatException("Empty public key.");
		}

		// binary forms: DER SEQUENCE or SSH wire blob (uint32 length of the algorithm name first)
		if (data[0] == 0x30)
		{
			// Returned without parsing, so any input that begins with 0x30 is kept as it is.
			return data;
		}
		if (data[0] == 0)
		{
			// An SSH blob begins with the big-endian length of the algorithm name, and the high
			// byte of that length is 0 for any short name.
			return FromSshBlob(data);
		}

		string text = Encoding.ASCII.GetString(data).Trim();
		if (text.StartsWith("-----BEGIN ", StringComparison.Ordinal))
		{
			return FromPem(text);
		}
		if (text.StartsWith("---- BEGIN SSH2 PUBLIC KEY ----", StringComparison.Ordinal))
		{
			return FromSsh2(text);
		}

		// OpenSSH one-line form: algorithm, base64 blob, optional comment
		string[] parts = text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		// parts[1] is taken as the Base64 blob; the algorithm word in parts[0] and any trailing
		// comment are not used.
		if (parts.Length >= 2)
		{
			byte[] blob = Convert.FromBase64String(parts[1]);
			return FromSshBlob(blob);
		}

		throw new FormatException("Unsupported public key format.");
	}

	private static byte[] FromPem(string text)
	{
		// The search starts at 11, the length of "-----BEGIN ". For "-----BEGIN PUBLIC KEY-----",
		// labelEnd is 21, the label is "PUBLIC KEY", and bodyStart skips the closing five dashes.
		int labelEnd = text.IndexOf("-----", 11, StringComparison.Ordinal);
		if (labelEnd < 0)
		{
			throw new FormatException("Invalid PEM public key.");
		}
		string label = text.Substring(11, labelEnd - 11);
		int bodyStart = labelEnd + 5;
		int bodyEnd = text.IndexOf("-----END " + label + "-----", bodyStart, StringComparison.Ordinal);
		if (bodyEnd < 0)
		{
			throw new FormatException("Invalid PEM public key.");
		}
		byte[] der = Convert.FromBase64String(text.Substring(bodyStart, bodyEnd - bodyStart));
		switch (label)
		{
			case "PUBLIC KEY":
				return der;
			case "RSA PUBLIC KEY":
				using (RSA rsa = RSA.Create())
				{
					// An RSA PUBLIC KEY body is a bare PKCS#1 key, so it is imported and
					// re-exported to get the SubjectPublicKeyInfo form that PUBLIC KEY already
					// has.
					rsa.ImportRSAPublicKey(der, out _);
					return rsa.ExportSubjectPublicKeyInfo();
				}
			default:
				throw new FormatException("Unsupported PEM public key type '" + label + "'.");
		}
	}

	private static byte[] FromSsh2(string text)
	{
		StringBuilder body = new StringBuilder();
		bool continued = false;
		string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		// The loop starts at 1 to skip the BEGIN line; if no END line appears, it runs out and the
		// method throws.
		for (int i = 1; i < lines.Length; i++)
		{
			string line = lines[i].Trim();
			if (line.StartsWith("---- END SSH2 PUBLIC KEY ----", StringComparison.Ordinal))
			{
				return FromSshBlob(Convert.FromBase64String(body.ToString()));
			}
			// header lines ("Comment: ...") may continue on the next line after a trailing backslash
			if (continued || line.Contains(":"))
			{
				// A header line that ends in a backslash sets continued, so the next line is
				// skipped as header even if it has no colon.
				continued = line.EndsWith("\\", StringComparison.Ordinal);
				continue;
			}
			body.Append(line);
		}
		throw new FormatException("Invalid SSH2 public key.");
	}

	private static byte[] FromSshBlob(byte[] blob)
	{
		int offset = 0;
		string algorithm = Encoding.ASCII.GetString(ReadString(blob, ref offset));
		switch (algorithm)
		{
			case "ssh-rsa":
				{
					RSAParameters parameters = new RSAParameters();
					parameters.Exponent = ReadMpint(blob, ref offset);
					parameters.Modulus = ReadMpint(blob, ref offset);
					using RSA rsa = RSA.Create(parameters);
					return rsa.ExportSubjectPublicKeyInfo();
				}
			case "ecdsa-sha2-nistp256":
			case "ecdsa-sha2-nistp384":
			case "ecdsa-sha2-nistp521":
				{
					// The curve is chosen by this name from inside the blob, not by the algorithm
					// string.
					string curveName = Encoding.ASCII.GetString(ReadString(blob, ref offset));
					byte[] point = ReadString(blob, ref offset);
					ECCurve curve;
					switch (curveName)
					{
						case "nistp256": curve = ECCurve.NamedCurves.nistP256; break;
						case "nistp384": curve = ECCurve.NamedCurves.nistP384; break;
						case "nistp521": curve = ECCurve.NamedCurves.nistP521; break;
						default: throw new FormatException("Unsupported curve '" + curveName + "'.");
					}
					// uncompressed point: 0x04 || X || Y
					int size = (point.Length - 1) / 2;
					// For P-256, a 65-byte point gives size 32, and 1 + 64 = 65 passes. An even
					// length such as 64 gives size 31 and 63, so it fails.
					if (point.Length < 3 || point[0] != 4 || point.Length != 1 + 2 * size)
					{
						throw new FormatException("Unsupported elliptic curve point format.");
					}
					ECParameters parameters = new ECParameters();
					parameters.Curve = curve;
					parameters.Q.X = new byte[size];
					parameters.Q.Y = new byte[size];
					Buffer.BlockCopy(point, 1, parameters.Q.X, 0, size);
					Buffer.BlockCopy(point, 1 + size, parameters.Q.Y, 0, size);
					using ECDsa ecdsa = ECDsa.Create(parameters);
					return ecdsa.ExportSubjectPublicKeyInfo();
				}
			case "ssh-ed25519":
				{
					byte[] key = ReadString(blob, ref offset);
					if (key.Length != 32)
					{
						throw new FormatException("Invalid Ed25519 public key.");
					}
					// SEQUENCE { SEQUENCE { OID 1.3.101.112 }, BIT STRING key }
					byte[] prefix = new byte[] { 0x30, 0x2A, 0x30, 0x05, 0x06, 0x03, 0x2B, 0x65, 0x70, 0x03, 0x21, 0x00 };
					// The 12-byte prefix plus the 32-byte key makes a 44-byte result.
					byte[] spki = new byte[prefix.Length + key.Length];
					Buffer.BlockCopy(prefix, 0, spki, 0, prefix.Length);
					Buffer.BlockCopy(key, 0, spki, prefix.Length, key.Length);
					return spki;
				}
			default:
				throw new FormatException("Unsupported SSH public key algorithm '" + algorithm + "'.");
		}
	}

	private static byte[] ReadString(byte[] blob, ref int offset)
	{
		if (offset + 4 > blob.Length)
		{
			throw new FormatException("Invalid SSH public key blob.");
		}
		// The length is big-endian, so bytes 00 00 00 07 give 7. A first byte of 0x80 or more
		// makes the int negative, which the next check rejects.
		int length = (blob[offset] << 24) | (blob[offset + 1] << 16) | (blob[offset + 2] << 8) | blob[offset + 3];
		offset += 4;
		// Comparing with blob.Length - offset instead of offset + length keeps a large length from
		// overflowing the sum.
		if (length < 0 || length > blob.Length - offset)
		{
			throw new FormatException("Invalid SSH public key blob.");
		}
		byte[] value = new byte[length];
		Buffer.BlockCopy(blob, offset, value, 0, length);
		offset += length;
		return value;
	}

	private static byte[] ReadMpint(byte[] blob, ref int offset)
	{
		byte[] value = ReadString(blob, ref offset);
		// positive mpints carry a leading zero when the high bit is set
		int skip = 0;
		// The loop stops one byte before the end, so an all-zero value keeps a single zero and 00
		// C5 01 becomes C5 01. An empty value is returned unchanged.
		while (skip < value.Length - 1 && value[skip] == 0)
		{
			skip++;
		}
		if (skip == 0)
		{
			return value;
		}
		byte[] trimmed = new byte[value.Length - skip];
		Buffer.BlockCopy(value, skip, trimmed, 0, trimmed.Length);
		return trimmed;
	}
}
