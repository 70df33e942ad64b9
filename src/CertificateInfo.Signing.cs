using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

public partial class CertificateInfo
{
	/// <summary>
	/// Signs the data with the certificate's private key.
	/// </summary>
	public byte[] Sign(byte[] data, SignatureOptions options)
	{
		if (data == null)
			throw new ArgumentNullException("data");
		AsymmetricPrivateKey key = GetPrivateKey();
		if (key == null)
			throw new CryptographicException("The certificate has no private key.");

		using (AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm())
		{
			algorithm.ImportKey(key);
			return algorithm.SignMessage(data, options);
		}
	}

	public byte[] SignData(byte[] data, SignatureOptions options)
	{
		return Sign(data, options);
	}

	/// <summary>
	/// Signs the content (hashed with the options' hash) with the certificate's private key.
	/// </summary>
	public byte[] SignHash(byte[] content, SignatureOptions options)
	{
		return Sign(content, options);
	}

	/// <summary>
	/// Verifies a signature of the data with the certificate's public key.
	/// </summary>
	public bool Verify(byte[] data, byte[] signature, SignatureOptions options)
	{
		if (data == null)
			throw new ArgumentNullException("data");
		if (signature == null)
			throw new ArgumentNullException("signature");

		using (AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm())
		{
			algorithm.ImportKey(GetPublicKeyInfo());
			return algorithm.VerifyMessage(data, signature, options);
		}
	}
}
