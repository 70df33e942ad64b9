/*
 * Turns OpenSSH and PuTTY private key files into the PKCS#8 fields of AsymmetricPrivateKey.
 * LoadOpenSshKey and LoadPuttyKey unpack their containers; PuTTY files are decrypted and
 * MAC-checked first. Both then hand an SshReader over the private values to ImportSshKey, whose
 * openSshLayout flag picks each format's field order. SshReader walks its array with a moving
 * position, so values must be read in stored order. RSA and ECDSA keys go through platform key
 * objects and their PKCS#8 export, while Ed25519 fields are set directly.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Reading of the SSH key formats: OpenSSH (openssh-key-v1, unencrypted) and PuTTY key files
/// (version 2 unencrypted or aes256-cbc, version 3 unencrypted).
/// </summary>
public partial class AsymmetricPrivateKey
{
	/// <summary>
	/// Reads SSH wire values (uint32, string, mpint).
	/// </summary>
	private sealed class SshReader
	{
		private readonly byte[] _data;
		/// <summary>
		/// Offset of the next unread byte; each Read call advances it past the value it returns.
		/// </summary>
		private int _pos;

		public SshReader(byte[] data)
		{
			_data = data;
		}

		public int ReadUInt32()
		{
			if (_pos + 4 > _data.Length)
				throw new CryptographicException("Invalid SSH key data.");
			// Big-endian: bytes 00 00 01 00 give 256. A first byte of 0x80 or more gives a
			// negative int, which ReadBytes rejects as a length.
			int value = (_data[_pos] << 24) | (_data[_pos + 1] << 16) | (_data[_pos + 2] << 8) | _data[_pos + 3];
			_pos += 4;
			return value;
		}

		public byte[] ReadBytes()
		{
			int length = ReadUInt32();
			// The negative test catches lengths of 2^31 or more read as signed; the second keeps
			// the copy inside the buffer.
			if (length < 0 || _pos + length > _data.Length)
				throw new CryptographicException("Invalid SSH key data.");
			byte[] value = new byte[length];
			Buffer.BlockCopy(_data, _pos, value, 0, length);
			_pos += length;
			return value;
		}

		public string ReadString()
		{
			return Encoding.UTF8.GetString(ReadBytes());
		}

		/// <summary>
		/// An mpint as an unsigned big-endian value.
		/// </summary>
		public byte[] ReadMpint()
		{
			return Asn1Value.ToPositiveIntegerArray(ReadBytes());
		}
	}

	/// <summary>
	/// Sets the key from SSH key parts: the public blob (type and public values) and the private
	/// values that follow in the given reader, laid out as OpenSSH or PuTTY store them.
	/// </summary>
	private void ImportSshKey(string type, SshReader publicBlob, SshReader privateValues, bool openSshLayout)
	{
		if (type == "ssh-rsa")
		{
			byte[] n, e, d, iqmp, p, q;
			// OpenSSH repeats every RSA value in the private section, ordered n, e, d, iqmp, p, q.
			// PuTTY keeps e and n only in the public blob, after the type string the caller
			// already read, and stores d, p, q, iqmp privately.
			if (openSshLayout)
			{
				n = privateValues.ReadMpint();
				e = privateValues.ReadMpint();
				d = privateValues.ReadMpint();
				iqmp = privateValues.ReadMpint();
				p = privateValues.ReadMpint();
				q = privateValues.ReadMpint();
			}
			else
			{
				e = publicBlob.ReadMpint();
				n = publicBlob.ReadMpint();
				d = privateValues.ReadMpint();
				p = privateValues.ReadMpint();
				q = privateValues.ReadMpint();
				iqmp = privateValues.ReadMpint();
			}

			// Neither format stores DP or DQ, so they are derived below as d mod (p-1) and d mod
			// (q-1) from unsigned big-endian values.
			BigInteger bd = new BigInteger(d, true, true);
			BigInteger bp = new BigInteger(p, true, true);
			BigInteger bq = new BigInteger(q, true, true);
			// RSAParameters needs D as long as the modulus and the CRT values half as long: a
			// 257-byte n gives half = (257+1)/2 = 129, and Pad zero-fills shorter values.
			int half = (n.Length + 1) / 2;
			RSAParameters parameters = new RSAParameters
			{
				Modulus = n,
				Exponent = e,
				D = Pad(d, n.Length),
				P = Pad(p, half),
				Q = Pad(q, half),
				DP = Pad((bd % (bp - 1)).ToByteArray(true, true), half),
				DQ = Pad((bd % (bq - 1)).ToByteArray(true, true), half),
				InverseQ = Pad(iqmp, half),
			};
			using (RSA rsa = RSA.Create())
			{
				rsa.ImportParameters(parameters);
				ImportFromPrivateKeyInfo(rsa.ExportPkcs8PrivateKey(), null);
			}
			return;
		}

		if (type.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
		{
			// Curve name and public point come from the private section in OpenSSH files and from
			// the public blob in PuTTY files; d is always a private value.
			SshReader values = openSshLayout ? privateValues : publicBlob;
			string curveName = values.ReadString();
			byte[] q = values.ReadBytes();
			byte[] d = privateValues.ReadMpint();

			ECCurve curve;
			switch (curveName)
			{
				case "nistp256": curve = ECCurve.NamedCurves.nistP256; break;
				case "nistp384": curve = ECCurve.NamedCurves.nistP384; break;
				case "nistp521": curve = ECCurve.NamedCurves.nistP521; break;
				default: throw new CryptographicException("Unsupported SSH key curve '" + curveName + "'.");
			}
			// Q is the uncompressed point 04 || X || Y, so a 65-byte nistp256 point gives size
			// (65-1)/2 = 32.
			int size = (q.Length - 1) / 2;
			if (q.Length < 3 || q[0] != 4)
				throw new CryptographicException("Invalid SSH ECDSA public key.");
			ECParameters parameters = new ECParameters
			{
				Curve = curve,
				D = Pad(d, size),
				Q = new ECPoint { X = Slice(q, 1, size), Y = Slice(q, 1 + size, size) },
			};
			using (ECDsa ec = ECDsa.Create())
			{
				ec.ImportParameters(parameters);
				ImportFromPrivateKeyInfo(ec.ExportPkcs8PrivateKey(), null);
			}
			return;
		}

		if (type == "ssh-ed25519")
		{
			byte[] publicKey;
			byte[] seed;
			if (openSshLayout)
			{
				// OpenSSH stores the public key, then 64 bytes holding the seed followed by the
				// public key again; only the first 32 are kept. PuTTY's private blob is the seed
				// alone.
				publicKey = privateValues.ReadBytes();
				seed = Slice(privateValues.ReadBytes(), 0, 32);
			}
			else
			{
				publicKey = publicBlob.ReadBytes();
				seed = privateValues.ReadBytes();
			}
			if (seed.Length != 32 || publicKey.Length != 32)
				throw new CryptographicException("Invalid SSH Ed25519 key.");
			_algorithm = new AlgorithmIdentifier(OidEd25519Key);
			// The seed is wrapped as an OCTET STRING, the CurvePrivateKey form GetPrivateKeyInfo
			// then places inside PKCS#8's own OCTET STRING.
			_privateKey = Asn1Element.OctetString(seed).GetEncoded();
			_publicKey = publicKey;
			return;
		}

		throw new CryptographicException("Unsupported SSH key type '" + type + "'.");
	}

	/// <summary>
	/// Left-pads with zeros, keeping the big-endian value: 31 bytes padded to 32 start at offset 1.
	/// Values already long enough are returned as the same array.
	/// </summary>
	private static byte[] Pad(byte[] value, int length)
	{
		if (value.Length >= length)
			return value;
		byte[] result = new byte[length];
		Buffer.BlockCopy(value, 0, result, length - value.Length, value.Length);
		return result;
	}

	private static byte[] Slice(byte[] value, int offset, int count)
	{
		if (offset + count > value.Length)
			throw new CryptographicException("Invalid SSH key data.");
		byte[] result = new byte[count];
		Buffer.BlockCopy(value, offset, result, 0, count);
		return result;
	}

	/// <summary>
	/// Reads an openssh-key-v1 key.
	/// </summary>
	private void LoadOpenSshKey(byte[] data)
	{
		byte[] magic = Encoding.ASCII.GetBytes("openssh-key-v1\0");
		for (int i = 0; i < magic.Length; i++)
		{
			if (i >= data.Length || data[i] != magic[i])
				throw new CryptographicException("Invalid OpenSSH private key.");
		}

		SshReader reader = new SshReader(Slice(data, magic.Length, data.Length - magic.Length));
		string cipher = reader.ReadString();
		reader.ReadString(); // kdf name
		reader.ReadBytes(); // kdf options
		// Only unencrypted keys are read; the kdf name and options are read just to move past
		// them.
		if (cipher != "none")
			throw new CryptographicException("Password-protected OpenSSH private keys are not supported.");
		if (reader.ReadUInt32() != 1)
			throw new CryptographicException("OpenSSH key files with several keys are not supported.");
		reader.ReadBytes(); // public key

		SshReader priv = new SshReader(reader.ReadBytes());
		// The private section opens with two check integers that must be equal; a mismatch means
		// the section is damaged.
		if (priv.ReadUInt32() != priv.ReadUInt32())
			throw new CryptographicException("Invalid OpenSSH private key.");
		string type = priv.ReadString();
		// No public blob is needed: with openSshLayout set, ImportSshKey reads only privateValues.
		ImportSshKey(type, null, priv, true);
	}

	/// <summary>
	/// Reads a PuTTY key file.
	/// </summary>
	private void LoadPuttyKey(string text, string password)
	{
		// CR is dropped before splitting on LF, so CRLF and LF files parse alike; only lines
		// containing ": " are treated as headers.
		string[] lines = text.Replace("\r", "").Split('\n');
		Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		byte[] publicBlob = null;
		byte[] privateBlob = null;
		int version = 0;
		string type = null;

		for (int i = 0; i < lines.Length; i++)
		{
			int colon = lines[i].IndexOf(": ", StringComparison.Ordinal);
			if (colon < 0)
				continue;
			string name = lines[i].Substring(0, colon);
			string value = lines[i].Substring(colon + 2).Trim();

			if (name.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
			{
				// The header suffix gives the version (PuTTY-User-Key-File-2 gives 2), and its
				// value is the key type.
				version = int.Parse(name.Substring("PuTTY-User-Key-File-".Length));
				type = value;
			}
			else if (name == "Public-Lines" || name == "Private-Lines")
			{
				int count = int.Parse(value);
				StringBuilder sb = new StringBuilder();
				// ++i consumes the base64 lines after the count, so the outer loop resumes past
				// them instead of parsing them as headers.
				for (int j = 0; j < count; j++)
					sb.Append(lines[++i].Trim());
				byte[] blob = Convert.FromBase64String(sb.ToString());
				if (name == "Public-Lines")
					publicBlob = blob;
				else
					privateBlob = blob;
			}
			else
			{
				headers[name] = value;
			}
		}

		if ((version != 2 && version != 3) || type == null || publicBlob == null || privateBlob == null)
			throw new CryptographicException("Invalid PuTTY key file.");

		string encryption;
		string comment;
		string mac;
		headers.TryGetValue("Encryption", out encryption);
		headers.TryGetValue("Comment", out comment);
		headers.TryGetValue("Private-MAC", out mac);

		byte[] macKey;
		// A missing Encryption header leaves encryption null, which is neither value tested here
		// and is rejected as unsupported.
		if (encryption == "aes256-cbc")
		{
			if (version != 2)
				throw new CryptographicException("Password-protected PuTTY version 3 keys are not supported.");
			if (string.IsNullOrEmpty(password))
				throw new CryptographicException("The private key is encrypted and no password was given.");
			using (Aes aes = Aes.Create())
			{
				aes.Key = PuttyV2Key(password);
				// CBC without padding does not fail on a wrong password; it yields garbage that
				// the MAC check below rejects.
				privateBlob = aes.DecryptCbc(privateBlob, new byte[16], System.Security.Cryptography.PaddingMode.None);
			}
		}
		else if (encryption != "none")
		{
			throw new CryptographicException("Unsupported PuTTY key encryption '" + encryption + "'.");
		}

		// The MAC covers the type, encryption and comment headers and both blobs, each
		// length-prefixed by SshString, with the private blob already decrypted.
		byte[] macData = Concat(SshString(type), SshString(encryption), SshString(comment ?? ""), SshString(publicBlob), SshString(privateBlob));
		byte[] expected = version == 2
			? HMACSHA1.HashData(SHA1.HashData(Encoding.UTF8.GetBytes("putty-private-key-file-mac-key" + (encryption == "none" ? "" : password))), macData)
			: HMACSHA256.HashData(new byte[0], macData);
		if (mac == null || !string.Equals(Convert.ToHexString(expected), mac, StringComparison.OrdinalIgnoreCase))
			throw new CryptographicException(encryption == "none" ? "Invalid PuTTY key file." : "Invalid password or corrupted PuTTY key file.");

		SshReader pub = new SshReader(publicBlob);
		// The public blob must start with the header's type; the reader is then positioned on the
		// public values ImportSshKey reads in PuTTY layout.
		if (pub.ReadString() != type)
			throw new CryptographicException("Invalid PuTTY key file.");
		ImportSshKey(type, pub, new SshReader(privateBlob), false);
	}
}
