using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Interfaces
{
	/// <summary>
	/// An asymmetric key of some implementation (platform, CNG): its algorithm, name, size and keys.
	/// Signing, key agreement and encryption come from the further interfaces it implements.
	/// </summary>
	internal interface IAsymmetricAlgorithm : IDisposable
	{
		AsymmetricKeyAlgorithmId AlgorithmId { get; }

		string Name { get; }

		int KeySize { get; }

		CspParameters GetProviderInfo();

		PublicKeyInfo GetPublicKey();

		AsymmetricPrivateKey GetPrivateKey(bool silent);

		bool IsSupported(SignVerifyParameters signVerifyParameters);
	}

	/// <summary>
	/// Makes keys of one algorithm name: new ones, or from a private or public key.
	/// </summary>
	internal interface IAsymmetricAlgorithmProvider
	{
		IAsymmetricAlgorithm GenerateKey();

		IAsymmetricAlgorithm CreateFromPrivateKey(AsymmetricPrivateKey privateKey);

		IAsymmetricAlgorithm CreateFromPublicKey(PublicKeyInfo publicKey);
	}
}
