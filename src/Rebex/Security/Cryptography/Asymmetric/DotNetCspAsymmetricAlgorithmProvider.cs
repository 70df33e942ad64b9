/*
 * Provides RSA keys for names that Algorithms.TryGetAlgorithmInfo reports as RSA. TryGetProvider
 * takes the key size from the name. The provider then generates a key, or imports a PKCS#8 private
 * key or a SubjectPublicKeyInfo, into a new platform RSA that the wrapper owns. The wrapper
 * exports keys in the same encodings. It signs or verifies a given hash after checking
 * IsSupported, mapping the hash and padding options onto the platform's names.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Asymmetric
{
	/// <summary>
	/// Makes RSA keys held by the platform's <see cref="RSA"/> for an "rsa..." algorithm name; a
	/// key size in the name ("rsa-2048") is the size of generated keys.
	/// </summary>
	internal sealed class DotNetCspAsymmetricAlgorithmProvider
	{
		/// <summary>
		/// Zero makes GenerateKey use 2048 bits.
		/// </summary>
		private readonly int _keySize;

		private DotNetCspAsymmetricAlgorithmProvider(int keySize)
		{
			_keySize = keySize;
		}

		/// <summary>
		/// Returns null for names that are not RSA.
		/// </summary>
		public static DotNetCspAsymmetricAlgorithmProvider TryGetProvider(string name)
		{
			if (!Algorithms.TryGetAlgorithmInfo(name, out AsymmetricKeyAlgorithmId algorithm, out int keySize))
				return null;
			if (algorithm != AsymmetricKeyAlgorithmId.RSA)
				return null;
			return new DotNetCspAsymmetricAlgorithmProvider(keySize);
		}

		public DotNetCspAsymmetricAlgorithm GenerateKey()
		{
			return new DotNetCspAsymmetricAlgorithm(RSA.Create(_keySize == 0 ? 2048 : _keySize), true);
		}

		public DotNetCspAsymmetricAlgorithm CreateFromPrivateKey(AsymmetricPrivateKey privateKey)
		{
			if (privateKey == null)
				throw new ArgumentNullException(nameof(privateKey));
			RSA rsa = RSA.Create();
			// The size comes from the imported key itself, so _keySize plays no part here.
			rsa.ImportPkcs8PrivateKey(privateKey.GetPrivateKeyInfo(), out _);
			// Passing true makes the wrapper dispose this RSA on Dispose.
			return new DotNetCspAsymmetricAlgorithm(rsa, true);
		}

		public DotNetCspAsymmetricAlgorithm CreateFromPublicKey(PublicKeyInfo publicKey)
		{
			if (publicKey == null)
				throw new ArgumentNullException(nameof(publicKey));
			RSA rsa = RSA.Create();
			rsa.ImportSubjectPublicKeyInfo(publicKey.GetEncoded(), out _);
			return new DotNetCspAsymmetricAlgorithm(rsa, true);
		}
	}

	/// <summary>
	/// RSA key held by the platform's <see cref="RSA"/>: PKCS#1 v1.5 and PSS signatures of a hash.
	/// </summary>
	internal sealed class DotNetCspAsymmetricAlgorithm : DotNetAsymmetricAlgorithm
	{
		public DotNetCspAsymmetricAlgorithm(RSA rsa, bool ownsAlgorithm)
			: base(rsa, ownsAlgorithm)
		{
		}

		public override AsymmetricKeyAlgorithmId AlgorithmId => AsymmetricKeyAlgorithmId.RSA;

		public override string Name => "rsa";

		public override PublicKeyInfo GetPublicKey() => new PublicKeyInfo(_asymmetric.ExportSubjectPublicKeyInfo());

		public override AsymmetricPrivateKey GetPrivateKey(bool silent)
		{
			var key = new AsymmetricPrivateKey();
			// The private key is the platform's PKCS#8 export, parsed back into an
			// AsymmetricPrivateKey.
			key.ImportFromPrivateKeyInfo(_asymmetric.ExportPkcs8PrivateKey(), null);
			return key;
		}

		/// <summary>
		/// PKCS#1 v1.5, or PSS with the mask generation hash equal to the message hash; the
		/// MD5SHA1 hash is not supported.
		/// </summary>
		public override bool IsSupported(SignVerifyParameters signVerifyParameters)
		{
			// A null name means the hash is not MD5, SHA-1, SHA-256, SHA-384 or SHA-512, for
			// example MD5SHA1, so no padding scheme is accepted.
			if (GetHashName(signVerifyParameters.HashAlgorithm) == null)
				return false;
			switch (signVerifyParameters.PaddingScheme)
			{
				case KeyExchangeStatus.Pkcs1:
					return true;
				case KeyExchangeStatus.Pss2:
					// The platform's PSS padding uses the signing hash for MGF1 as well. For
					// example, SHA256 with a SHA1 mask hash returns false.
					return signVerifyParameters.HashAlgorithm == signVerifyParameters.MaskGenHashAlgorithm;
				default:
					return false;
			}
		}

		public override byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters)
		{
			if (!IsSupported(signVerifyParameters))
				throw new CryptographicException("Padding scheme or hash algorithm is not supported for this key.");
			// IsSupported has already refused a null hash name, so .Value cannot throw here.
			return ((RSA)_asymmetric).SignHash(hash, GetHashName(signVerifyParameters.HashAlgorithm).Value, GetPadding(signVerifyParameters));
		}

		public override bool VerifyHash(byte[] hash, byte[] signature, SignVerifyParameters signVerifyParameters)
		{
			if (!IsSupported(signVerifyParameters))
				throw new CryptographicException("Padding scheme or hash algorithm is not supported for this key.");
			// The same check as SignHash applies, so an unsupported combination throws instead of
			// returning false.
			return ((RSA)_asymmetric).VerifyHash(hash, signature, GetHashName(signVerifyParameters.HashAlgorithm).Value, GetPadding(signVerifyParameters));
		}

		/// <summary>
		/// Only Pss2 selects PSS; IsSupported leaves Pkcs1 as the only other scheme that reaches
		/// here.
		/// </summary>
		private static RSASignaturePadding GetPadding(SignVerifyParameters signVerifyParameters) =>
			signVerifyParameters.PaddingScheme == KeyExchangeStatus.Pss2 ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;

		private static HashAlgorithmName? GetHashName(SignatureHashAlgorithm hashAlgorithm)
		{
			switch (hashAlgorithm)
			{
				case SignatureHashAlgorithm.MD5: return HashAlgorithmName.MD5;
				case SignatureHashAlgorithm.SHA1: return HashAlgorithmName.SHA1;
				case SignatureHashAlgorithm.SHA256: return HashAlgorithmName.SHA256;
				case SignatureHashAlgorithm.SHA384: return HashAlgorithmName.SHA384;
				case SignatureHashAlgorithm.SHA512: return HashAlgorithmName.SHA512;
				default: return null;
			}
		}
	}
}
