/*
 * Builds the signature algorithm identifier that matches a key algorithm and a chosen hash. The
 * key OID picks the family; the hash then picks the signature OID within it. RSA identifiers get
 * encoded NULL parameters through WithNull, while EC, DSA and Ed25519 identifiers get none.
 */
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	public partial class AlgorithmIdentifier
	{
		private const string OidRsa = "1.2.840.113549.1.1.1";
		private const string OidDsa = "1.2.840.10040.4.1";
		private const string OidEc = "1.2.840.10045.2.1";
		private const string OidEd25519 = "1.3.101.112";

		/// <summary>
		/// The signature algorithm for a key algorithm and hash; without a hash SHA-256 is used
		/// (SHA-512 by Ed25519, which takes no hash choice).
		/// </summary>
		public static AlgorithmIdentifier CreateSignatureAlgorithm(AlgorithmIdentifier keyAlgorithm, SignatureHashAlgorithm? hashAlgorithm)
		{
			if (keyAlgorithm == null)
				throw new System.ArgumentNullException("keyAlgorithm");

			// A null hash becomes SHA-256, so an RSA key with no hash gives
			// "1.2.840.113549.1.1.11" with NULL parameters.
			SignatureHashAlgorithm hash = hashAlgorithm ?? SignatureHashAlgorithm.SHA256;
			// Only the key OID is read; the key algorithm's parameters, such as an EC curve, do
			// not affect the result.
			string keyOid = keyAlgorithm.Oid.Value;
			switch (keyOid)
			{
				// RSA is the only family that accepts MD5, and each of its results carries NULL
				// parameters.
				case OidRsa:
					switch (hash)
					{
						case SignatureHashAlgorithm.MD5: return WithNull("1.2.840.113549.1.1.4");
						case SignatureHashAlgorithm.SHA1: return WithNull("1.2.840.113549.1.1.5");
						case SignatureHashAlgorithm.SHA224: return WithNull("1.2.840.113549.1.1.14");
						case SignatureHashAlgorithm.SHA256: return WithNull("1.2.840.113549.1.1.11");
						case SignatureHashAlgorithm.SHA384: return WithNull("1.2.840.113549.1.1.12");
						case SignatureHashAlgorithm.SHA512: return WithNull("1.2.840.113549.1.1.13");
					}
					break;
				case OidEc:
					switch (hash)
					{
						case SignatureHashAlgorithm.SHA1: return new AlgorithmIdentifier("1.2.840.10045.4.1");
						case SignatureHashAlgorithm.SHA224: return new AlgorithmIdentifier("1.2.840.10045.4.3.1");
						case SignatureHashAlgorithm.SHA256: return new AlgorithmIdentifier("1.2.840.10045.4.3.2");
						case SignatureHashAlgorithm.SHA384: return new AlgorithmIdentifier("1.2.840.10045.4.3.3");
						case SignatureHashAlgorithm.SHA512: return new AlgorithmIdentifier("1.2.840.10045.4.3.4");
					}
					break;
				// DSA covers only SHA-1, SHA-224 and SHA-256; SHA-384, SHA-512 or MD5 break out to
				// the exception below.
				case OidDsa:
					switch (hash)
					{
						case SignatureHashAlgorithm.SHA1: return new AlgorithmIdentifier("1.2.840.10040.4.3");
						case SignatureHashAlgorithm.SHA224: return new AlgorithmIdentifier("2.16.840.1.101.3.4.3.1");
						case SignatureHashAlgorithm.SHA256: return new AlgorithmIdentifier("2.16.840.1.101.3.4.3.2");
					}
					break;
				// The hash argument is ignored here, and the result is the key OID itself with no
				// parameters.
				case OidEd25519:
					return new AlgorithmIdentifier(OidEd25519);
			}

			// Reached by any key OID not listed and by any hash its family lacks, for example an
			// EC key with MD5.
			throw new CryptographicException("Unsupported signature algorithm (" + keyOid + " with " + hash + ").");
		}

		/// <summary>
		/// The bytes 5, 0 are the encoded NULL that HasNoParameters also accepts as absent
		/// parameters.
		/// </summary>
		private static AlgorithmIdentifier WithNull(string oid)
		{
			return new AlgorithmIdentifier(oid, new byte[] { 5, 0 });
		}
	}
}
