/*
 * Holds one private key as its PKCS#8 parts: the algorithm identifier, the private key bytes and
 * optionally the public key bytes. Loaders funnel into ImportFromPrivateKeyInfo, which replaces
 * all three fields, except the SSH Ed25519 path, which sets them directly. Load(byte[]) guesses
 * the input format from its content and dispatches to the PuTTY, PEM, OpenSSH or DER readers;
 * LoadDer converts PKCS#1 and SEC1 keys to PKCS#8 through the platform RSA and ECDsa classes.
 * Saving builds the PrivateKeyInfo from the fields, optionally wrapped in PBES2 encryption, and
 * passes SSH formats to GetOpenSshKey, GetOpenSshPem and GetPuttyKey.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// A private key in PKCS#8 form: the key algorithm, the private key bytes and optionally the
/// public key. Reads PKCS#8 (plain or password-protected), PKCS#1 RSA and SEC1 EC keys, in DER
/// or PEM, and writes PKCS#8.
/// </summary>
public partial class AsymmetricPrivateKey
{
	private const string OidPbes2 = "1.2.840.113549.1.5.13";
	private const string OidPbkdf2 = "1.2.840.113549.1.5.12";
	private const string OidHmacSha1 = "1.2.840.113549.2.7";
	private const string OidHmacSha256 = "1.2.840.113549.2.9";
	private const string OidHmacSha384 = "1.2.840.113549.2.10";
	private const string OidHmacSha512 = "1.2.840.113549.2.11";
	private const string OidAes128Cbc = "2.16.840.1.101.3.4.1.2";
	private const string OidAes192Cbc = "2.16.840.1.101.3.4.1.22";
	private const string OidAes256Cbc = "2.16.840.1.101.3.4.1.42";
	private const string OidDesEde3Cbc = "1.2.840.113549.3.7";
	/// <summary>
	/// PBKDF2 iteration count written by GetEncryptedPrivateKeyInfo; loading uses the count stored
	/// in each file instead.
	/// </summary>
	private const int ExportIterations = 10000;

	private AlgorithmIdentifier _algorithm;
	[SensitiveData]
	private byte[] _privateKey;
	/// <summary>
	/// Public key without the BIT STRING's leading unused-bits byte; null when the key has none.
	/// </summary>
	private byte[] _publicKey;

	public AsymmetricPrivateKey()
	{
	}

	/// <summary>
	/// Creates a key from the algorithm, the private key bytes (the content of PKCS#8's privateKey
	/// OCTET STRING) and optionally the public key bytes.
	/// </summary>
	public AsymmetricPrivateKey(AlgorithmIdentifier algorithm, byte[] privateKey, byte[] publicKey)
	{
		if (algorithm == null)
			throw new ArgumentNullException("algorithm");
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");
		_algorithm = algorithm;
		// Cloned so later changes to the caller's arrays do not reach this key.
		_privateKey = (byte[])privateKey.Clone();
		_publicKey = publicKey == null ? null : (byte[])publicKey.Clone();
	}

	/// <summary>
	/// Creates an RSA key.
	/// </summary>
	public AsymmetricPrivateKey(RSAParameters parameters)
	{
		// Passing the parameters through the platform RSA makes the stored key exactly its PKCS#8
		// export.
		using (RSA rsa = RSA.Create())
		{
			rsa.ImportParameters(parameters);
			ImportFromPrivateKeyInfo(rsa.ExportPkcs8PrivateKey(), null);
		}
	}

	/// <summary>
	/// The key algorithm (with its parameters, e.g. the curve).
	/// </summary>
	public AlgorithmIdentifier KeyAlgorithm { get { return _algorithm; } }

	/// <summary>
	/// The private key bytes (for RSA the PKCS#1 RSAPrivateKey, for EC the SEC1 ECPrivateKey,
	/// for Ed25519 the CurvePrivateKey).
	/// </summary>
	public byte[] GetPrivateKey()
	{
		return _privateKey == null ? null : (byte[])_privateKey.Clone();
	}

	/// <summary>
	/// The public key bytes, if the key carries them.
	/// </summary>
	public byte[] GetPublicKey()
	{
		return _publicKey == null ? null : (byte[])_publicKey.Clone();
	}

	public AsymmetricPrivateKey Clone()
	{
		AsymmetricPrivateKey clone = new AsymmetricPrivateKey();
		// The byte arrays are copied, while the algorithm identifier object is shared by both
		// keys.
		clone._algorithm = _algorithm;
		clone._privateKey = _privateKey == null ? null : (byte[])_privateKey.Clone();
		clone._publicKey = _publicKey == null ? null : (byte[])_publicKey.Clone();
		return clone;
	}

	private void EnsureKey()
	{
		if (_privateKey == null)
			throw new InvalidOperationException("No private key is loaded.");
	}

	#region PKCS#8

	/// <summary>
	/// Returns the DER encoded PKCS#8 PrivateKeyInfo.
	/// </summary>
	public byte[] GetPrivateKeyInfo()
	{
		EnsureKey();
		// Version 1 is written only when a public key is present, otherwise version 0.
		Asn1Element info = Asn1Element.Sequence(
			Asn1Element.Integer(_publicKey == null ? 0 : 1),
			Asn1Element.FromEncoded(_algorithm.GetEncoded()),
			Asn1Element.OctetString(_privateKey));
		if (_publicKey != null)
		{
			// The public key becomes [1] BIT STRING content with a zero unused-bits byte in front;
			// ImportFromPrivateKeyInfo strips that byte again.
			byte[] bits = new byte[_publicKey.Length + 1];
			Buffer.BlockCopy(_publicKey, 0, bits, 1, _publicKey.Length);
			info.Children.Add(Asn1Element.ContextSpecific(1, false, bits));
		}
		return info.GetEncoded();
	}

	/// <summary>
	/// Reads a DER encoded PKCS#8 PrivateKeyInfo, or an EncryptedPrivateKeyInfo when a password
	/// is given.
	/// </summary>
	public void ImportFromPrivateKeyInfo(byte[] data, string password)
	{
		if (data == null)
			throw new ArgumentNullException("data");

		Asn1Element root = Asn1Element.Parse(data);
		root.Expect(Asn1Type.Sequence);
		// EncryptedPrivateKeyInfo has exactly two children, an AlgorithmIdentifier SEQUENCE then
		// the ciphertext; a PrivateKeyInfo starts with an INTEGER. A password given with an
		// unencrypted key is ignored.
		if (root.Count == 2 && root[0].Type == Asn1Type.Sequence)
		{
			if (password == null)
				throw new CryptographicException("The private key is encrypted and no password was given.");
			try
			{
				// The decrypted bytes are a plain PrivateKeyInfo and replace root for the checks
				// below. Only CryptographicException is rewrapped as a password error;
				// NotSupportedException passes through unchanged.
				root = Asn1Element.Parse(DecryptPkcs8(root, password));
			}
			catch (CryptographicException ex)
			{
				throw new CryptographicException("Invalid password or corrupted private key.", ex);
			}
		}

		if (root.Count < 3 || root[0].Type != Asn1Type.Integer)
			throw new CryptographicException("Invalid PKCS#8 private key.");

		_algorithm = AlgorithmIdentifier.Parse(root[1].GetEncoded());
		root[2].Expect(Asn1Type.OctetString);
		_privateKey = root[2].Content;
		_publicKey = null;
		// Optional fields after the private key are scanned, and only a [1] with content is taken
		// as the public key.
		for (int i = 3; i < root.Count; i++)
		{
			if (root[i].ContextTag == 1 && root[i].Content.Length > 0)
			{
				_publicKey = new byte[root[i].Content.Length - 1];
				Buffer.BlockCopy(root[i].Content, 1, _publicKey, 0, _publicKey.Length);
			}
		}
	}

	private static byte[] DecryptPkcs8(Asn1Element encrypted, string password)
	{
		Asn1Element alg = encrypted[0];
		// Only PBES2 is read; its parameters hold a key-derivation AlgorithmIdentifier and an
		// encryption-scheme AlgorithmIdentifier.
		if (alg.Count < 2 || alg[0].OidValue != OidPbes2)
			throw new NotSupportedException("Unsupported private key encryption algorithm.");

		Asn1Element kdf = alg[1][0];
		Asn1Element scheme = alg[1][1];
		if (kdf[0].OidValue != OidPbkdf2)
			throw new NotSupportedException("Unsupported private key derivation function.");

		Asn1Element kdfParams = kdf[1];
		// PBKDF2 parameters are salt and iteration count, then optional key length (INTEGER) and
		// PRF (SEQUENCE). The loop finds the PRF by its SEQUENCE type, defaulting to HMAC-SHA1
		// when absent.
		byte[] salt = kdfParams[0].Content;
		int iterations = kdfParams[1].IntValue;
		HashAlgorithmName prf = HashAlgorithmName.SHA1;
		for (int i = 2; i < kdfParams.Count; i++)
		{
			if (kdfParams[i].Type == Asn1Type.Sequence)
				prf = PrfFromOid(kdfParams[i][0].OidValue);
		}

		string cipherOid = scheme[0].OidValue;
		byte[] iv = scheme[1].Content;
		byte[] encryptedData = encrypted[1].Content;
		byte[] pwd = Encoding.UTF8.GetBytes(password);

		switch (cipherOid)
		{
			case OidAes128Cbc:
			case OidAes192Cbc:
			case OidAes256Cbc:
				// The AES key length follows the OID (16, 24 or 32 bytes), and the scheme's
				// parameter is the IV.
				int keySize = cipherOid == OidAes128Cbc ? 16 : cipherOid == OidAes192Cbc ? 24 : 32;
				using (Aes aes = Aes.Create())
				{
					aes.Key = Rfc2898DeriveBytes.Pbkdf2(pwd, salt, iterations, prf, keySize);
					return aes.DecryptCbc(encryptedData, iv, System.Security.Cryptography.PaddingMode.PKCS7);
				}
			case OidDesEde3Cbc:
				using (TripleDES des = TripleDES.Create())
				{
					des.Key = Rfc2898DeriveBytes.Pbkdf2(pwd, salt, iterations, prf, 24);
					return des.DecryptCbc(encryptedData, iv, System.Security.Cryptography.PaddingMode.PKCS7);
				}
			default:
				throw new NotSupportedException("Unsupported private key encryption cipher.");
		}
	}

	private static HashAlgorithmName PrfFromOid(string oid)
	{
		switch (oid)
		{
			case OidHmacSha1: return HashAlgorithmName.SHA1;
			case OidHmacSha256: return HashAlgorithmName.SHA256;
			case OidHmacSha384: return HashAlgorithmName.SHA384;
			case OidHmacSha512: return HashAlgorithmName.SHA512;
			default: throw new NotSupportedException("Unsupported private key derivation function.");
		}
	}

	/// <summary>
	/// Encrypts the PKCS#8 PrivateKeyInfo with PBES2 (PBKDF2 with HMAC-SHA256, AES-256-CBC).
	/// </summary>
	private byte[] GetEncryptedPrivateKeyInfo(string password)
	{
		// Fresh random salt and IV on each call, so two exports with the same password differ.
		byte[] salt = RandomNumberGenerator.GetBytes(16);
		byte[] iv = RandomNumberGenerator.GetBytes(16);
		byte[] encrypted;
		using (Aes aes = Aes.Create())
		{
			aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, ExportIterations, HashAlgorithmName.SHA256, 32);
			encrypted = aes.EncryptCbc(GetPrivateKeyInfo(), iv, System.Security.Cryptography.PaddingMode.PKCS7);
		}

		// Mirrors what DecryptPkcs8 reads: PBES2 with PBKDF2 (salt, count, HMAC-SHA256 PRF) and
		// AES-256-CBC with its IV, so exported keys load back.
		Asn1Element info = Asn1Element.Sequence(
			Asn1Element.Sequence(
				Asn1Element.Oid(OidPbes2),
				Asn1Element.Sequence(
					Asn1Element.Sequence(
						Asn1Element.Oid(OidPbkdf2),
						Asn1Element.Sequence(
							Asn1Element.OctetString(salt),
							Asn1Element.Integer(ExportIterations),
							Asn1Element.Sequence(Asn1Element.Oid(OidHmacSha256), Asn1Element.Null()))),
					Asn1Element.Sequence(
						Asn1Element.Oid(OidAes256Cbc),
						Asn1Element.OctetString(iv)))),
			Asn1Element.OctetString(encrypted));
		return info.GetEncoded();
	}

	#endregion

	#region Load

	/// <summary>
	/// Loads a key file (DER or PEM).
	/// </summary>
	public void Load(string path, string password)
	{
		if (path == null)
			throw new ArgumentNullException("path");
		Load(File.ReadAllBytes(path), password);
	}

	internal void jgf(string path, string password)
	{
		Load(path, password);
	}

	/// <summary>
	/// Loads a key from a stream (DER or PEM).
	/// </summary>
	public void Load(Stream input, string password)
	{
		if (input == null)
			throw new ArgumentNullException("input");
		// The whole stream is buffered because format detection needs all the bytes.
		MemoryStream ms = new MemoryStream();
		input.CopyTo(ms);
		Load(ms.ToArray(), password);
	}

	internal void jfz(Stream input, string password)
	{
		Load(input, password);
	}

	private void Load(byte[] data, string password)
	{
		// Non-null only when every byte is printable ASCII or whitespace, separating text formats
		// from binary ones.
		string text = TryGetText(data);
		if (text != null && text.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
		{
			LoadPuttyKey(text, password);
			return;
		}

		if (text != null && text.Contains("-----BEGIN"))
		{
			LoadPem(text, password);
			return;
		}

		// The binary OpenSSH magic contains a NUL byte, so such data fails TryGetText and reaches
		// this test; more than 15 bytes are required.
		if (data.Length > 15 && Encoding.ASCII.GetString(data, 0, 15) == "openssh-key-v1\0")
		{
			LoadOpenSshKey(data);
			return;
		}

		if (text != null)
		{
			// base64 without PEM armor
			byte[] decoded;
			// Text that is not valid base64 passes on unchanged and then fails to parse as DER.
			if (TryDecodeBase64(text, out decoded))
				data = decoded;
		}

		LoadDer(data, password);
	}

	private void LoadDer(byte[] data, string password)
	{
		Asn1Element root = Asn1Element.Parse(data);
		root.Expect(Asn1Type.Sequence);

		// EncryptedPrivateKeyInfo or PrivateKeyInfo
		if ((root.Count == 2 && root[0].Type == Asn1Type.Sequence) || (root.Count >= 3 && root[1].Type == Asn1Type.Sequence))
		{
			ImportFromPrivateKeyInfo(data, password);
			return;
		}

		// PKCS#1 RSAPrivateKey: version, n, e, d, p, q, ...
		if (root.Count >= 9 && root[1].Type == Asn1Type.Integer)
		{
			using (RSA rsa = RSA.Create())
			{
				rsa.ImportRSAPrivateKey(data, out _);
				ImportFromPrivateKeyInfo(rsa.ExportPkcs8PrivateKey(), null);
			}
			return;
		}

		// SEC1 ECPrivateKey: version, privateKey OCTET STRING, [0] parameters, [1] publicKey
		if (root.Count >= 2 && root[1].Type == Asn1Type.OctetString)
		{
			using (ECDsa ec = ECDsa.Create())
			{
				ec.ImportECPrivateKey(data, out _);
				ImportFromPrivateKeyInfo(ec.ExportPkcs8PrivateKey(), null);
			}
			return;
		}

		throw new CryptographicException("Unsupported private key format.");
	}

	private void LoadPem(string text, string password)
	{
		const string begin = "-----BEGIN ";
		int start = text.IndexOf(begin, StringComparison.Ordinal);
		while (start >= 0)
		{
			// The label runs from after "BEGIN " to the next five dashes, e.g. "RSA PRIVATE KEY";
			// the END marker must repeat it exactly.
			int labelEnd = text.IndexOf("-----", start + begin.Length, StringComparison.Ordinal);
			if (labelEnd < 0)
				break;
			string label = text.Substring(start + begin.Length, labelEnd - start - begin.Length);
			string endMarker = "-----END " + label + "-----";
			int end = text.IndexOf(endMarker, labelEnd, StringComparison.Ordinal);
			if (end < 0)
				break;

			// Loads the first block whose label ends in PRIVATE KEY, covering plain, encrypted,
			// RSA, EC and OpenSSH keys; other blocks such as certificates are skipped.
			if (label.EndsWith("PRIVATE KEY", StringComparison.Ordinal))
			{
				// labelEnd + 5 skips the dashes closing the BEGIN line; the body ends before the
				// END marker.
				string body = text.Substring(labelEnd + 5, end - labelEnd - 5);
				if (body.Contains("Proc-Type:"))
					throw new CryptographicException("Legacy encrypted PEM private keys are not supported.");
				byte[] der = Convert.FromBase64String(body.Replace("\r", "").Replace("\n", "").Trim());
				if (label == "OPENSSH PRIVATE KEY")
					LoadOpenSshKey(der);
				else
					LoadDer(der, password);
				return;
			}

			// Searching resumes at the END marker so the next block is found.
			start = text.IndexOf(begin, end, StringComparison.Ordinal);
		}

		throw new CryptographicException("No private key found in the PEM data.");
	}

	private static string TryGetText(byte[] data)
	{
		for (int i = 0; i < data.Length; i++)
		{
			byte b = data[i];
			// Allowed bytes are 9-13 (tab, LF, VT, FF, CR) and 32-126. A DER key starting 30 82
			// fails at 0x82 and gives null; an empty array gives an empty string.
			if (b < 9 || (b > 13 && b < 32) || b > 126)
				return null;
		}
		return Encoding.ASCII.GetString(data);
	}

	private static bool TryDecodeBase64(string text, out byte[] data)
	{
		try
		{
			data = Convert.FromBase64String(text.Trim());
			return true;
		}
		catch (FormatException)
		{
			data = null;
			return false;
		}
	}

	#endregion

	#region Save

	/// <summary>
	/// Writes the key in the given format; with a password the PKCS#8 key is encrypted.
	/// </summary>
	public void ExportPrivateKey(Stream output, string password, PrivateKeyFormat format)
	{
		if (output == null)
			throw new ArgumentNullException("output");

		// An empty password counts as none, so the key is written unencrypted.
		bool encrypt = !string.IsNullOrEmpty(password);
		switch (format)
		{
			case PrivateKeyFormat.RawPkcs8:
				{
					byte[] der = encrypt ? GetEncryptedPrivateKeyInfo(password) : GetPrivateKeyInfo();
					output.Write(der, 0, der.Length);
					break;
				}
			case PrivateKeyFormat.Base64Pkcs8:
				{
					byte[] der = encrypt ? GetEncryptedPrivateKeyInfo(password) : GetPrivateKeyInfo();
					string label = encrypt ? "ENCRYPTED PRIVATE KEY" : "PRIVATE KEY";
					// The label tells readers whether the content is encrypted; a final newline
					// follows the PEM armor.
					byte[] pem = Encoding.ASCII.GetBytes(new string(PemEncoding.Write(label, der)) + "\n");
					output.Write(pem, 0, pem.Length);
					break;
				}
			case PrivateKeyFormat.OpenSsh:
				{
					byte[] key = GetOpenSshKey(password);
					output.Write(key, 0, key.Length);
					break;
				}
			case PrivateKeyFormat.NewOpenSsh:
				{
					byte[] pem = Encoding.ASCII.GetBytes(GetOpenSshPem(password));
					output.Write(pem, 0, pem.Length);
					break;
				}
			case PrivateKeyFormat.Putty:
			case PrivateKeyFormat.PPK3:
				{
					// Putty writes PuTTY file version 2, PPK3 writes version 3.
					byte[] ppk = Encoding.ASCII.GetBytes(GetPuttyKey(password, format == PrivateKeyFormat.Putty ? 2 : 3));
					output.Write(ppk, 0, ppk.Length);
					break;
				}
			default:
				throw new NotSupportedException("Private key format " + format + " is not supported.");
		}
	}

	/// <summary>
	/// Saves the key to a file.
	/// </summary>
	public void Save(string path, string password, PrivateKeyFormat format)
	{
		if (path == null)
			throw new ArgumentNullException("path");
		// The export is built in memory first, so if it throws, no file is written.
		MemoryStream output = new MemoryStream();
		ExportPrivateKey(output, password, format);
		File.WriteAllBytes(path, output.ToArray());
	}

	#endregion
}
