/*
 * Builds self-signed X.509 certificates by joining two libraries: .NET's CertificateRequest lays
 * out the to-be-signed data and extensions, and the imported private key signs it through the
 * nested X509SignatureGenerator. CreateSelfSigned derives the public key and the hash from the
 * private key and hands the same key OID and hash to the generator, so the algorithm identifier in
 * the certificate matches the signature the key produces. The key algorithm must stay undisposed
 * until Create returns, which the using block guarantees.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Issues certificates. The TBS certificate is assembled by .NET's certificate request; the
/// signature is computed by <see cref="AsymmetricKeyAlgorithm"/>.
/// </summary>
internal static class CertificateSigner
{
	/// <summary>
	/// Key algorithm OIDs as found in the public key info; the hash choice, the identifier table
	/// and the signature format all branch on them.
	/// </summary>
	private const string OidRsa = "1.2.840.113549.1.1.1";
	private const string OidEc = "1.2.840.10045.2.1";
	private const string OidEd25519 = "1.3.101.112";
	private const string OidDsa = "1.2.840.10040.4.1";

	/// <summary>
	/// Creates a certificate signed by its own key.
	/// </summary>
	public static CertificateInfo CreateSelfSigned(CertificateBuilder properties, AsymmetricPrivateKey privateKey)
	{
		if (properties == null)
			throw new ArgumentNullException("properties");
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");
		// The subject is required because it is written as both subject and issuer.
		if (properties.Subject == null)
			throw new ArgumentException("The subject is not set.", "properties");

		using (AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm())
		{
			algorithm.ImportKey(privateKey);
			PublicKeyInfo publicKey = algorithm.GetPublicKey();
			string keyOid = publicKey.KeyAlgorithm.Oid.Value;
			HashingAlgorithmId hash = ChooseHash(properties.SignatureHashAlgorithm, keyOid, publicKey);

			X500DistinguishedName subject = properties.Subject.X500Name;
			// The library's encoded public key info is converted so .NET can place it in the
			// certificate.
			PublicKey netPublicKey = PublicKey.CreateFromSubjectPublicKeyInfo(publicKey.GetEncoded(), out _);
			// This name only feeds the request: the generator signs with the stored hash and
			// ignores the name .NET passes it, so SHA224 mapping to SHA256 here changes nothing
			// signed.
			HashAlgorithmName hashName = ToHashAlgorithmName(hash);
			CertificateRequest request = new CertificateRequest(subject, netPublicKey, hashName);

			// Zero means no key usage; other values are cast directly to the .NET flags and marked
			// critical.
			if (properties.KeyUsage != 0)
				request.CertificateExtensions.Add(new X509KeyUsageExtension((X509KeyUsageFlags)properties.KeyUsage, true));

			string[] names = properties.AlternativeNames;
			if (names != null && names.Length > 0)
			{
				SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
				foreach (string name in names)
				{
					IPAddress address;
					// Names that parse as IP literals become IP entries; all others are added as
					// DNS names.
					if (IPAddress.TryParse(name, out address))
						san.AddIpAddress(address);
					else
						san.AddDnsName(name);
				}
				request.CertificateExtensions.Add(san.Build());
			}

			foreach (CertificateExtension extension in properties.Extensions)
				request.CertificateExtensions.Add(new X509Extension(extension.Oid, extension.EncodedValue, extension.Critical));

			byte[] serial = properties.SerialNumber;
			// A missing serial becomes 16 random bytes: clearing the top bit keeps the DER INTEGER
			// positive and setting the lowest bit keeps the first byte nonzero, so the serial
			// encodes in exactly 16 bytes. For example, a first byte 0x80 becomes 0x01 and 0xFE
			// becomes 0x7F.
			if (serial == null)
			{
				serial = RandomNumberGenerator.GetBytes(16);
				serial[0] &= 0x7F;
				serial[0] |= 0x01;
			}

			SignatureGenerator generator = new SignatureGenerator(algorithm, keyOid, hash, netPublicKey);
			X509Certificate2 certificate = request.Create(subject, generator, properties.NotBefore, properties.NotAfter, serial);
			return new CertificateInfo(certificate);
		}
	}

	/// <summary>
	/// The default hash: SHA-256 for RSA and DSA, by curve size for ECDSA, SHA-512 for Ed25519.
	/// </summary>
	private static HashingAlgorithmId ChooseHash(HashingAlgorithmId hash, string keyOid, PublicKeyInfo publicKey)
	{
		// Checked before the requested hash, so any requested hash is overridden for Ed25519.
		if (keyOid == OidEd25519)
			return HashingAlgorithmId.SHA512;
		// The zero value means none was requested; any other value is used as given, even if
		// GetSignatureAlgorithmIdentifier later rejects it for this key type.
		if (hash != default(HashingAlgorithmId))
			return hash;
		if (keyOid == OidEc)
		{
			// uncompressed point: 04 || X || Y
			int size = (publicKey.GetKeyBytes().Length - 1) / 2;
			// A 65-byte point gives (65 - 1) / 2 = 32 and SHA-256, a 97-byte point gives 48 and
			// SHA-384, and a 133-byte point gives 66 and SHA-512.
			if (size > 48)
				return HashingAlgorithmId.SHA512;
			if (size > 32)
				return HashingAlgorithmId.SHA384;
		}
		return HashingAlgorithmId.SHA256;
	}

	private static HashAlgorithmName ToHashAlgorithmName(HashingAlgorithmId hash)
	{
		switch (hash)
		{
			case HashingAlgorithmId.MD5: return HashAlgorithmName.MD5;
			case HashingAlgorithmId.SHA1: return HashAlgorithmName.SHA1;
			case HashingAlgorithmId.SHA384: return HashAlgorithmName.SHA384;
			case HashingAlgorithmId.SHA512: return HashAlgorithmName.SHA512;
			default: return HashAlgorithmName.SHA256;
		}
	}

	/// <summary>
	/// The DER AlgorithmIdentifier of the signature for the key algorithm and hash.
	/// </summary>
	private static byte[] GetSignatureAlgorithmIdentifier(string keyOid, HashingAlgorithmId hash)
	{
		string oid;
		bool nullParameters = false;
		// Unsupported key and hash pairs throw here, which surfaces from request.Create when .NET
		// asks the generator for the identifier.
		switch (keyOid)
		{
			case OidRsa:
				// RSA identifiers carry an explicit NULL parameter, the bytes 05 00; the other key
				// types omit parameters.
				nullParameters = true;
				switch (hash)
				{
					case HashingAlgorithmId.MD5: oid = "1.2.840.113549.1.1.4"; break;
					case HashingAlgorithmId.SHA1: oid = "1.2.840.113549.1.1.5"; break;
					case HashingAlgorithmId.SHA224: oid = "1.2.840.113549.1.1.14"; break;
					case HashingAlgorithmId.SHA256: oid = "1.2.840.113549.1.1.11"; break;
					case HashingAlgorithmId.SHA384: oid = "1.2.840.113549.1.1.12"; break;
					case HashingAlgorithmId.SHA512: oid = "1.2.840.113549.1.1.13"; break;
					default: throw new CryptographicException("Unsupported hash algorithm for RSA signature.");
				}
				break;
			case OidEc:
				switch (hash)
				{
					case HashingAlgorithmId.SHA1: oid = "1.2.840.10045.4.1"; break;
					case HashingAlgorithmId.SHA224: oid = "1.2.840.10045.4.3.1"; break;
					case HashingAlgorithmId.SHA256: oid = "1.2.840.10045.4.3.2"; break;
					case HashingAlgorithmId.SHA384: oid = "1.2.840.10045.4.3.3"; break;
					case HashingAlgorithmId.SHA512: oid = "1.2.840.10045.4.3.4"; break;
					default: throw new CryptographicException("Unsupported hash algorithm for ECDSA signature.");
				}
				break;
			case OidDsa:
				switch (hash)
				{
					case HashingAlgorithmId.SHA1: oid = "1.2.840.10040.4.3"; break;
					case HashingAlgorithmId.SHA256: oid = "2.16.840.1.101.3.4.3.2"; break;
					default: throw new CryptographicException("Unsupported hash algorithm for DSA signature.");
				}
				break;
			case OidEd25519:
				oid = OidEd25519;
				break;
			default:
				throw new CryptographicException("Unsupported key algorithm '" + keyOid + "'.");
		}

		return new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier(oid, nullParameters ? new byte[] { 5, 0 } : null).GetEncoded();
	}

	/// <summary>
	/// Signs the TBS certificate through the asymmetric key algorithm.
	/// </summary>
	private sealed class SignatureGenerator : X509SignatureGenerator
	{
		private readonly AsymmetricKeyAlgorithm _algorithm;
		private readonly string _keyOid;
		private readonly HashingAlgorithmId _hash;
		private readonly PublicKey _publicKey;

		public SignatureGenerator(AsymmetricKeyAlgorithm algorithm, string keyOid, HashingAlgorithmId hash, PublicKey publicKey)
		{
			_algorithm = algorithm;
			_keyOid = keyOid;
			_hash = hash;
			_publicKey = publicKey;
		}

		public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
		{
			// The identifier follows the hash chosen by ChooseHash rather than the name .NET
			// supplies.
			return CertificateSigner.GetSignatureAlgorithmIdentifier(_keyOid, _hash);
		}

		public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
		{
			SignatureOptions options = new SignatureOptions();
			options.HashAlgorithm = _hash;
			// X.509 wants ECDSA and DSA signatures as DER SEQUENCE { r, s }
			if (_keyOid == OidEc || _keyOid == OidDsa)
				options.Format = SignatureFormat.Pkcs;
			return _algorithm.SignMessage(data, options);
		}

		protected override PublicKey BuildPublicKey()
		{
			return _publicKey;
		}
	}
}
