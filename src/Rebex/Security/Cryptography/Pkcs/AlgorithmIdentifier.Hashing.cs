/*
 * Maps algorithm identifiers to the library's algorithm enums by matching the OID string.
 * ToAsymmetricKeyAlgorithmId reads a key algorithm; GetHashingAlgorithmId reads a hash from either
 * a bare digest OID or a signature OID that names its hash. Neither method looks at the
 * parameters.
 */
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	public partial class AlgorithmIdentifier
	{
		/// <summary>
		/// The asymmetric algorithm of a key algorithm identifier.
		/// </summary>
		public AsymmetricKeyAlgorithmId ToAsymmetricKeyAlgorithmId()
		{
			// A missing OID switches on null and falls to the default branch, so it throws like an
			// unknown OID; the message then shows an empty name, since ToString gives "" without
			// an algorithm.
			switch (Oid == null ? null : Oid.Value)
			{
				case "1.2.840.113549.1.1.1":
				case "1.2.840.113549.1.1.10":
					return AsymmetricKeyAlgorithmId.RSA;
				case "1.2.840.10040.4.1":
					return AsymmetricKeyAlgorithmId.DSA;
				case "1.2.840.10045.2.1":
					return AsymmetricKeyAlgorithmId.ECDsa;
				case "1.3.101.110":
					return AsymmetricKeyAlgorithmId.ECDH;
				case "1.3.101.112":
					return AsymmetricKeyAlgorithmId.EdDsa;
				case "1.2.840.113549.1.3.1":
				case "1.2.840.10046.2.1":
					return AsymmetricKeyAlgorithmId.DiffieHellman;
				default:
					throw new CryptographicException("Unsupported key algorithm '" + ToString() + "'.");
			}
		}

		/// <summary>
		/// The hash algorithm named by a digest or signature algorithm identifier. Unknown ones
		/// throw when <paramref name="throwOnUnknown"/> is set, else give the default value.
		/// </summary>
		public HashingAlgorithmId GetHashingAlgorithmId(bool throwOnUnknown)
		{
			// A null OID takes the default branch as well, so with throwOnUnknown false it yields
			// the zero value rather than throwing.
			switch (Oid == null ? null : Oid.Value)
			{
				// Each case group pairs the digest's own OID with the signature OIDs that use that
				// hash, so an RSA, ECDSA or DSA signature identifier resolves to its hash.
				case "1.2.840.113549.2.4":
				case "1.2.840.113549.1.1.3":
					return HashingAlgorithmId.MD4;
				case "1.2.840.113549.2.5":
				case "1.2.840.113549.1.1.4":
					return HashingAlgorithmId.MD5;
				case "1.3.14.3.2.26":
				case "1.2.840.113549.1.1.5":
				case "1.3.14.3.2.29":
				case "1.2.840.10045.4.1":
				case "1.2.840.10040.4.3":
					return HashingAlgorithmId.SHA1;
				case "2.16.840.1.101.3.4.2.4":
				case "1.2.840.113549.1.1.14":
				case "1.2.840.10045.4.3.1":
				case "2.16.840.1.101.3.4.3.1":
					return HashingAlgorithmId.SHA224;
				case "2.16.840.1.101.3.4.2.1":
				case "1.2.840.113549.1.1.11":
				case "1.2.840.10045.4.3.2":
				case "2.16.840.1.101.3.4.3.2":
					return HashingAlgorithmId.SHA256;
				case "2.16.840.1.101.3.4.2.2":
				case "1.2.840.113549.1.1.12":
				case "1.2.840.10045.4.3.3":
					return HashingAlgorithmId.SHA384;
				case "2.16.840.1.101.3.4.2.3":
				case "1.2.840.113549.1.1.13":
				case "1.2.840.10045.4.3.4":
					return HashingAlgorithmId.SHA512;
				default:
					if (throwOnUnknown)
						throw new CryptographicException("Unsupported hash algorithm '" + ToString() + "'.");
					return default(HashingAlgorithmId);
			}
		}
	}
}
