/*
 * Signs and verifies data with this certificate's keys. Sign uses the private key from
 * GetPrivateKey, and both verify methods use a public key. In each case the key is imported into a
 * fresh AsymmetricKeyAlgorithm, which is disposed after one call. VerifySignature splits the
 * certificate's DER into three parts and checks its signature with the issuer's key.
 */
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
		// This key is either one attached separately or the one exported from the .NET
		// certificate; it is null only when neither exists.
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
	/// Whether this certificate's signature verifies with the issuer's public key.
	/// </summary>
	public bool VerifySignature(CertificateInfo issuer)
	{
		if (issuer == null)
			throw new ArgumentNullException("issuer");

		try
		{
			// A certificate is a sequence of the signed body, the signature algorithm and the
			// signature bits, so the signature covers the exact encoding of element 0.
			Rebex.Security.Cryptography.Asn1.Asn1Element certificate = Rebex.Security.Cryptography.Asn1.Asn1Element.Parse(GetRawData());
			byte[] tbs = certificate[0].GetEncoded();
			Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier algorithm = Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier.Parse(certificate[1].GetEncoded());
			byte[] signature = certificate[2].BitStringValue;

			PublicKeyInfo key = issuer.GetPublicKeyInfo();
			string keyOid = key.KeyAlgorithm.Oid.Value;
			SignatureOptions options = new SignatureOptions();
			// Ed25519 keys get no hash setting; every other key takes its hash from the
			// certificate's signature algorithm.
			if (keyOid != "1.3.101.112")
				options.HashAlgorithm = algorithm.GetHashingAlgorithmId(true);
			// ECDSA and DSA keys get the Pkcs signature format.
			if (keyOid == "1.2.840.10045.2.1" || keyOid == "1.2.840.10040.4.1")
				options.Format = SignatureFormat.Pkcs;

			using (AsymmetricKeyAlgorithm verifier = new AsymmetricKeyAlgorithm())
			{
				verifier.ImportKey(key);
				return verifier.VerifyMessage(tbs, signature, options);
			}
		}
		catch (CryptographicException)
		{
			// A certificate that fails to parse or verify counts as unverified instead of
			// throwing.
			return false;
		}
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
