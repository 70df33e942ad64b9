using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;

/// <summary>
/// Export of the key in the SSH formats: OpenSSH (openssh-key-v1, raw or base64-armored) and
/// PuTTY key files (versions 2 and 3).
/// </summary>
public partial class AsymmetricPrivateKey
{
	private const string OidRsaKey = "1.2.840.113549.1.1.1";
	private const string OidEcKey = "1.2.840.10045.2.1";
	private const string OidEd25519Key = "1.3.101.112";

	/// <summary>
	/// The SSH form of the key: algorithm name, public key blob and the private fields as OpenSSH
	/// and PuTTY store them.
	/// </summary>
	private sealed class SshKeyParts
	{
		public string Name;
		public byte[] PublicBlob;
		public byte[] OpenSshPrivate;
		public byte[] PuttyPrivate;
	}

	private SshKeyParts GetSshKeyParts()
	{
		EnsureKey();
		SshKeyParts parts = new SshKeyParts();
		string oid = _algorithm.Oid.Value;
		byte[] pkcs8 = GetPrivateKeyInfo();

		if (oid == OidRsaKey)
		{
			RSAParameters p;
			using (RSA rsa = RSA.Create())
			{
				rsa.ImportPkcs8PrivateKey(pkcs8, out _);
				p = rsa.ExportParameters(true);
			}
			parts.Name = "ssh-rsa";
			parts.PublicBlob = Concat(SshString("ssh-rsa"), SshMpint(p.Exponent), SshMpint(p.Modulus));
			parts.OpenSshPrivate = Concat(SshString("ssh-rsa"), SshMpint(p.Modulus), SshMpint(p.Exponent), SshMpint(p.D), SshMpint(p.InverseQ), SshMpint(p.P), SshMpint(p.Q));
			parts.PuttyPrivate = Concat(SshMpint(p.D), SshMpint(p.P), SshMpint(p.Q), SshMpint(p.InverseQ));
			return parts;
		}

		if (oid == OidEcKey)
		{
			ECParameters p;
			using (ECDsa ec = ECDsa.Create())
			{
				ec.ImportPkcs8PrivateKey(pkcs8, out _);
				p = ec.ExportParameters(true);
			}
			string curve;
			switch (p.Curve.Oid.Value)
			{
				case "1.2.840.10045.3.1.7": curve = "nistp256"; break;
				case "1.3.132.0.34": curve = "nistp384"; break;
				case "1.3.132.0.35": curve = "nistp521"; break;
				default: throw new NotSupportedException("The curve of the key has no SSH key format.");
			}
			parts.Name = "ecdsa-sha2-" + curve;
			byte[] q = Concat(new byte[] { 4 }, p.Q.X, p.Q.Y);
			parts.PublicBlob = Concat(SshString(parts.Name), SshString(curve), SshString(q));
			parts.OpenSshPrivate = Concat(SshString(parts.Name), SshString(curve), SshString(q), SshMpint(p.D));
			parts.PuttyPrivate = SshMpint(p.D);
			return parts;
		}

		if (oid == OidEd25519Key)
		{
			// CurvePrivateKey ::= OCTET STRING (the 32-byte seed)
			byte[] seed = Rebex.Security.Cryptography.Asn1.Asn1Element.Parse(_privateKey).Content;
			byte[] publicKey = _publicKey;
			if (publicKey == null)
			{
				using (AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm())
				{
					algorithm.ImportKey(this);
					publicKey = algorithm.GetPublicKey().GetKeyBytes();
				}
			}
			parts.Name = "ssh-ed25519";
			parts.PublicBlob = Concat(SshString("ssh-ed25519"), SshString(publicKey));
			parts.OpenSshPrivate = Concat(SshString("ssh-ed25519"), SshString(publicKey), SshString(Concat(seed, publicKey)));
			parts.PuttyPrivate = SshString(seed);
			return parts;
		}

		throw new NotSupportedException("The key algorithm has no SSH key format.");
	}

	#region OpenSSH

	/// <summary>
	/// openssh-key-v1 (unencrypted).
	/// </summary>
	private byte[] GetOpenSshKey(string password)
	{
		if (!string.IsNullOrEmpty(password))
			throw new NotSupportedException("Password-protected OpenSSH private keys are not supported; save the key without a password or in PKCS#8.");

		SshKeyParts parts = GetSshKeyParts();
		byte[] check = RandomNumberGenerator.GetBytes(4);
		MemoryStream priv = new MemoryStream();
		Write(priv, check);
		Write(priv, check);
		Write(priv, parts.OpenSshPrivate);
		Write(priv, SshString(""));
		for (byte pad = 1; priv.Length % 8 != 0; pad++)
			priv.WriteByte(pad);

		MemoryStream key = new MemoryStream();
		Write(key, Encoding.ASCII.GetBytes("openssh-key-v1\0"));
		Write(key, SshString("none"));
		Write(key, SshString("none"));
		Write(key, SshString(""));
		Write(key, UInt32(1));
		Write(key, SshString(parts.PublicBlob));
		Write(key, SshString(priv.ToArray()));
		return key.ToArray();
	}

	private string GetOpenSshPem(string password)
	{
		string body = Convert.ToBase64String(GetOpenSshKey(password));
		StringBuilder sb = new StringBuilder();
		sb.Append("-----BEGIN OPENSSH PRIVATE KEY-----\n");
		for (int i = 0; i < body.Length; i += 70)
			sb.Append(body, i, Math.Min(70, body.Length - i)).Append('\n');
		sb.Append("-----END OPENSSH PRIVATE KEY-----\n");
		return sb.ToString();
	}

	#endregion

	#region PuTTY

	/// <summary>
	/// PuTTY key file, version 2 (unencrypted or aes256-cbc) or 3 (unencrypted).
	/// </summary>
	private string GetPuttyKey(string password, int version)
	{
		bool encrypt = !string.IsNullOrEmpty(password);
		if (encrypt && version == 3)
			throw new NotSupportedException("Password-protected PuTTY version 3 keys are not supported; use version 2 or save the key without a password.");

		SshKeyParts parts = GetSshKeyParts();
		string encryption = encrypt ? "aes256-cbc" : "none";
		string comment = parts.Name + "-key";
		byte[] priv = parts.PuttyPrivate;

		if (encrypt)
		{
			// padded to the cipher block with bytes of its SHA-1 hash
			int padding = (16 - priv.Length % 16) % 16;
			byte[] hash = SHA1.HashData(priv);
			byte[] padded = new byte[priv.Length + padding];
			Buffer.BlockCopy(priv, 0, padded, 0, priv.Length);
			Buffer.BlockCopy(hash, 0, padded, priv.Length, padding);
			priv = padded;
		}

		byte[] macData = Concat(SshString(parts.Name), SshString(encryption), SshString(comment), SshString(parts.PublicBlob), SshString(priv));
		byte[] mac;
		if (version == 2)
		{
			byte[] macKey = SHA1.HashData(Encoding.UTF8.GetBytes("putty-private-key-file-mac-key" + (password ?? "")));
			mac = HMACSHA1.HashData(macKey, macData);
		}
		else
		{
			mac = HMACSHA256.HashData(new byte[0], macData);
		}

		byte[] storedPrivate = priv;
		if (encrypt)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = PuttyV2Key(password);
				storedPrivate = aes.EncryptCbc(priv, new byte[16], System.Security.Cryptography.PaddingMode.None);
			}
		}

		StringBuilder sb = new StringBuilder();
		sb.Append("PuTTY-User-Key-File-").Append(version).Append(": ").Append(parts.Name).Append('\n');
		sb.Append("Encryption: ").Append(encryption).Append('\n');
		sb.Append("Comment: ").Append(comment).Append('\n');
		AppendLines(sb, "Public-Lines", parts.PublicBlob);
		AppendLines(sb, "Private-Lines", storedPrivate);
		sb.Append("Private-MAC: ").Append(Convert.ToHexString(mac).ToLowerInvariant()).Append('\n');
		return sb.ToString();
	}

	private static void AppendLines(StringBuilder sb, string header, byte[] data)
	{
		string body = Convert.ToBase64String(data);
		int lines = (body.Length + 63) / 64;
		sb.Append(header).Append(": ").Append(lines).Append('\n');
		for (int i = 0; i < body.Length; i += 64)
			sb.Append(body, i, Math.Min(64, body.Length - i)).Append('\n');
	}

	#endregion

	#region SSH encoding

	private static byte[] UInt32(int value)
	{
		return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
	}

	private static byte[] SshString(string value)
	{
		return SshString(Encoding.UTF8.GetBytes(value));
	}

	private static byte[] SshString(byte[] value)
	{
		return Concat(UInt32(value.Length), value);
	}

	/// <summary>
	/// A positive integer as an SSH mpint (two's complement, minimal, big-endian).
	/// </summary>
	private static byte[] SshMpint(byte[] unsignedValue)
	{
		int start = 0;
		while (start < unsignedValue.Length && unsignedValue[start] == 0)
			start++;
		int length = unsignedValue.Length - start;
		bool pad = length > 0 && (unsignedValue[start] & 0x80) != 0;
		byte[] value = new byte[length + (pad ? 1 : 0)];
		Buffer.BlockCopy(unsignedValue, start, value, pad ? 1 : 0, length);
		return SshString(value);
	}

	/// <summary>
	/// The AES-256 key of a password-protected PuTTY version 2 key: SHA-1 of a 32-bit counter (0,
	/// then 1) and the password, the two digests cut to 32 bytes.
	/// </summary>
	private static byte[] PuttyV2Key(string password)
	{
		byte[] pwd = Encoding.UTF8.GetBytes(password);
		byte[] key = new byte[32];
		Buffer.BlockCopy(SHA1.HashData(Concat(UInt32(0), pwd)), 0, key, 0, 20);
		Buffer.BlockCopy(SHA1.HashData(Concat(UInt32(1), pwd)), 0, key, 20, 12);
		return key;
	}

	private static byte[] Concat(params byte[][] parts)
	{
		MemoryStream ms = new MemoryStream();
		foreach (byte[] part in parts)
			ms.Write(part, 0, part.Length);
		return ms.ToArray();
	}

	private static void Write(Stream output, byte[] data)
	{
		output.Write(data, 0, data.Length);
	}

	#endregion
}
