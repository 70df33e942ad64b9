using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Import and export of keys in their certificate forms: <see cref="AsymmetricPrivateKey"/>
	/// (PKCS#8) and <see cref="PublicKeyInfo"/> (SubjectPublicKeyInfo).
	/// </summary>
	public partial class AsymmetricKeyAlgorithm
	{
		/// <summary>
		/// Imports a private key.
		/// </summary>
		public void ImportKey(AsymmetricPrivateKey privateKey)
		{
			if (privateKey == null)
				throw new ArgumentNullException(nameof(privateKey));
			ImportPkcs8PrivateKey(privateKey.GetPrivateKeyInfo(), privateKey.AlgorithmId);
		}

		/// <summary>
		/// Imports a public key.
		/// </summary>
		public void ImportKey(PublicKeyInfo publicKey)
		{
			if (publicKey == null)
				throw new ArgumentNullException(nameof(publicKey));
			ImportSubjectPublicKeyInfo(publicKey.GetEncoded(), null);
		}

		/// <summary>
		/// Exports the private key.
		/// </summary>
		public AsymmetricPrivateKey GetPrivateKey()
		{
			AsymmetricPrivateKey privateKey = new AsymmetricPrivateKey();
			privateKey.ImportFromPrivateKeyInfo(ExportPkcs8PrivateKey(), null);
			return privateKey;
		}

		/// <summary>
		/// Exports the public key.
		/// </summary>
		public PublicKeyInfo GetPublicKey()
		{
			return new PublicKeyInfo(ExportSubjectPublicKeyInfo());
		}

		/// <summary>
		/// The signature algorithm identifier of signatures made with this key and hash.
		/// </summary>
		public AlgorithmIdentifier GetSignatureAlgorithmIdentifier(SignatureHashAlgorithm? signatureHashAlgorithm)
		{
			return AlgorithmIdentifier.CreateSignatureAlgorithm(GetPublicKey().KeyAlgorithm, signatureHashAlgorithm);
		}
	}
}
