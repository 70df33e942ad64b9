/*
 * Bridges the key object and the certificate layer's key types. Public keys travel as
 * SubjectPublicKeyInfo bytes and private keys as PKCS#8 PrivateKeyInfo, both through the internal
 * import and export methods. GetSignatureAlgorithmIdentifier maps the key's algorithm and a hash
 * to the signature algorithm OID.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Key exchange with the certificate layer: PublicKeyInfo is a SubjectPublicKeyInfo and
	/// AsymmetricPrivateKey a PKCS#8 PrivateKeyInfo.
	/// </summary>
	public partial class AsymmetricKeyAlgorithm
	{
		public void ImportKey(PublicKeyInfo publicKey)
		{
			if (publicKey == null)
				throw new ArgumentNullException(nameof(publicKey));
			// Passing null makes an id-ecPublicKey key become ECDsa, never ECDH.
			ImportSubjectPublicKeyInfo(publicKey.GetEncoded(), null);
		}

		public void ImportKey(AsymmetricPrivateKey privateKey)
		{
			if (privateKey == null)
				throw new ArgumentNullException(nameof(privateKey));
			// The private key's own AlgorithmId is passed on, so an EC key it marks as ECDH is
			// imported as ECDH.
			ImportPkcs8PrivateKey(privateKey.GetPrivateKeyInfo(), privateKey.AlgorithmId);
		}

		public PublicKeyInfo GetPublicKey()
		{
			return new PublicKeyInfo(ExportSubjectPublicKeyInfo());
		}

		public AsymmetricPrivateKey GetPrivateKey()
		{
			var parsed = new AsymmetricPrivateKey();
			parsed.ImportFromPrivateKeyInfo(ExportPkcs8PrivateKey(), null);
			// The rebuilt key carries this instance's _algorithm rather than what the PKCS#8 OID
			// alone implies, for example ECDH for an id-ecPublicKey key.
			return new AsymmetricPrivateKey(parsed.KeyAlgorithm, parsed.GetPrivateKey(), parsed.GetPublicKey(), _algorithm);
		}

		/// <summary>
		/// The signature algorithm of this key with the hash (SHA-256 when none is given; EdDSA
		/// has none).
		/// </summary>
		public AlgorithmIdentifier GetSignatureAlgorithmIdentifier(SignatureHashAlgorithm? signatureHashAlgorithm)
		{
			EnsureKey();
			HashingAlgorithmId hash = HashingAlgorithmId.SHA256;
			if (signatureHashAlgorithm.HasValue && signatureHashAlgorithm.Value != SignatureHashAlgorithm.Unsupported)
			{
				// Maps by enum member name, so SignatureHashAlgorithm.SHA384 becomes
				// HashingAlgorithmId.SHA384; a name HashingAlgorithmId lacks throws.
				if (!Enum.TryParse(signatureHashAlgorithm.Value.ToString(), out hash))
					throw new CryptographicException("Unsupported hash algorithm (" + signatureHashAlgorithm.Value + ").");
			}

			switch (_algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					switch (hash)
					{
						// RSA identifiers carry explicit NULL parameters, the DER bytes 05 00; the
						// ECDSA and DSA identifiers have none.
						case HashingAlgorithmId.MD5: return new AlgorithmIdentifier("1.2.840.113549.1.1.4", new byte[] { 5, 0 });
						case HashingAlgorithmId.SHA1: return new AlgorithmIdentifier("1.2.840.113549.1.1.5", new byte[] { 5, 0 });
						case HashingAlgorithmId.SHA224: return new AlgorithmIdentifier("1.2.840.113549.1.1.14", new byte[] { 5, 0 });
						case HashingAlgorithmId.SHA256: return new AlgorithmIdentifier("1.2.840.113549.1.1.11", new byte[] { 5, 0 });
						case HashingAlgorithmId.SHA384: return new AlgorithmIdentifier("1.2.840.113549.1.1.12", new byte[] { 5, 0 });
						case HashingAlgorithmId.SHA512: return new AlgorithmIdentifier("1.2.840.113549.1.1.13", new byte[] { 5, 0 });
					}
					// A hash with no OID for this algorithm, such as MD5 with ECDSA, falls through
					// to the exception at the end.
					break;
				case AsymmetricKeyAlgorithmId.ECDsa:
					switch (hash)
					{
						case HashingAlgorithmId.SHA1: return new AlgorithmIdentifier("1.2.840.10045.4.1");
						case HashingAlgorithmId.SHA224: return new AlgorithmIdentifier("1.2.840.10045.4.3.1");
						case HashingAlgorithmId.SHA256: return new AlgorithmIdentifier("1.2.840.10045.4.3.2");
						case HashingAlgorithmId.SHA384: return new AlgorithmIdentifier("1.2.840.10045.4.3.3");
						case HashingAlgorithmId.SHA512: return new AlgorithmIdentifier("1.2.840.10045.4.3.4");
					}
					break;
				case AsymmetricKeyAlgorithmId.DSA:
					switch (hash)
					{
						case HashingAlgorithmId.SHA1: return new AlgorithmIdentifier("1.2.840.10040.4.3");
						case HashingAlgorithmId.SHA224: return new AlgorithmIdentifier("2.16.840.1.101.3.4.3.1");
						case HashingAlgorithmId.SHA256: return new AlgorithmIdentifier("2.16.840.1.101.3.4.3.2");
					}
					break;
				case AsymmetricKeyAlgorithmId.EdDsa:
					// The hash plays no part for EdDSA; every hash gives the same identifier.
					return new AlgorithmIdentifier(Ed25519Oid);
			}
			throw new CryptographicException("Unsupported signature algorithm.");
		}
	}
}
