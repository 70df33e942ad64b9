/*
 * Supplies RSA algorithms for names starting with "rsa": it wraps the CSP-based provider when that
 * provider accepts the name, and otherwise defers to RsaCngKey. Each created algorithm is a
 * CertificateKeyAlgorithm around the CSP algorithm. That algorithm is passed twice for private or
 * generated keys, and null takes the second argument's place for public keys.
 */
using System;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Interfaces;

namespace Rebex.Security.Cryptography.Asymmetric
{
	internal class ExtendedAlgorithmProvider : IAsymmetricAlgorithmProvider
	{
		private readonly DotNetCspAsymmetricAlgorithmProvider _provider;

		private ExtendedAlgorithmProvider(DotNetCspAsymmetricAlgorithmProvider provider)
		{
			_provider = provider;
		}

		public static IAsymmetricAlgorithmProvider TryGetProvider(string name)
		{
			if (name != null)
			{
				// Matching is ordinal and case-sensitive, so a name such as "RSA" gets null here.
				if (name.StartsWith("rsa", StringComparison.Ordinal))
				{
					DotNetCspAsymmetricAlgorithmProvider dotNetCspAsymmetricAlgorithmProvider = DotNetCspAsymmetricAlgorithmProvider.TryGetProvider(name);
					if (dotNetCspAsymmetricAlgorithmProvider != null)
					{
						return new ExtendedAlgorithmProvider(dotNetCspAsymmetricAlgorithmProvider);
					}
					// The RsaCngKey result is returned directly, without a CertificateKeyAlgorithm
					// wrapper.
					return RsaCngKey.TryGetProvider(name);
				}
				return null;
			}
			return null;
		}

		IAsymmetricAlgorithm IAsymmetricAlgorithmProvider.CreateFromPrivateKey(AsymmetricPrivateKey privateKey)
		{
			DotNetCspAsymmetricAlgorithm dotNetCspAsymmetricAlgorithm = _provider.CreateFromPrivateKey(privateKey);
			return new CertificateKeyAlgorithm(dotNetCspAsymmetricAlgorithm, dotNetCspAsymmetricAlgorithm);
		}

		IAsymmetricAlgorithm IAsymmetricAlgorithmProvider.CreateFromPublicKey(PublicKeyInfo publicKey)
		{
			return new CertificateKeyAlgorithm(_provider.CreateFromPublicKey(publicKey), null);
		}

		IAsymmetricAlgorithm IAsymmetricAlgorithmProvider.GenerateKey()
		{
			DotNetCspAsymmetricAlgorithm dotNetCspAsymmetricAlgorithm = _provider.GenerateKey();
			return new CertificateKeyAlgorithm(dotNetCspAsymmetricAlgorithm, dotNetCspAsymmetricAlgorithm);
		}
	}
}
