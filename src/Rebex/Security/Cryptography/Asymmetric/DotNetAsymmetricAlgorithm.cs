/*
 * Common base of keys wrapped around a platform AsymmetricAlgorithm. The constructor stores the
 * algorithm and whether this instance owns it, and KeySize reads through to it. The signing
 * members default to unsupported: IsSupported returns false, and SignHash and VerifyHash throw,
 * until a subclass overrides them. Dispose runs at most once and disposes the wrapped algorithm
 * only when it is owned.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Interfaces;

namespace Rebex.Security.Cryptography.Asymmetric
{
	/// <summary>
	/// Base of keys held by a platform <see cref="AsymmetricAlgorithm"/>; the key is disposed with
	/// this instance only when it was handed over with ownsAlgorithm.
	/// </summary>
	internal abstract partial class DotNetAsymmetricAlgorithm : IAsymmetricAlgorithm
	{
		protected readonly AsymmetricAlgorithm _asymmetric;
		private readonly bool _ownsAlgorithm;
		private bool _disposed;

		protected DotNetAsymmetricAlgorithm(AsymmetricAlgorithm asymmetric, bool ownsAlgorithm)
		{
			if (asymmetric == null)
				throw new ArgumentNullException(nameof(asymmetric));
			_asymmetric = asymmetric;
			_ownsAlgorithm = ownsAlgorithm;
		}

		public abstract AsymmetricKeyAlgorithmId AlgorithmId { get; }

		public abstract string Name { get; }

		public virtual int KeySize => _asymmetric.KeySize;

		public virtual CspParameters GetProviderInfo() => null;

		public abstract PublicKeyInfo GetPublicKey();

		public abstract AsymmetricPrivateKey GetPrivateKey(bool silent);

		public virtual bool IsSupported(SignVerifyParameters signVerifyParameters) => false;

		public virtual byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters)
			=> throw new CryptographicException("Signing is not supported by this algorithm.");

		public virtual bool VerifyHash(byte[] hash, byte[] signature, SignVerifyParameters signVerifyParameters)
			=> throw new CryptographicException("Signing is not supported by this algorithm.");

		public void Dispose()
		{
			// The flag makes a second Dispose do nothing, so an owned algorithm is not disposed
			// twice.
			if (_disposed)
				return;
			_disposed = true;
			if (_ownsAlgorithm)
				_asymmetric.Dispose();
		}
	}
}
