using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

public partial class AsymmetricPrivateKey
{
	private AsymmetricKeyAlgorithmId? _algorithmId;

	/// <summary>
	/// Creates a key from the algorithm, the private and public key bytes, and the algorithm the
	/// key is meant for (e.g. ECDH or ECDsa for the same curve).
	/// </summary>
	public AsymmetricPrivateKey(AlgorithmIdentifier algorithm, byte[] privateKey, byte[] publicKey, AsymmetricKeyAlgorithmId? algorithmId)
		: this(algorithm, privateKey, publicKey)
	{
		_algorithmId = algorithmId;
	}

	/// <summary>
	/// Creates an elliptic-curve key (ECDH or ECDsa) from its curve, point and private scalar.
	/// </summary>
	internal AsymmetricPrivateKey(EcKeyBlob blob, AsymmetricKeyAlgorithmId algorithmId)
	{
		using (ECDsa ecdsa = ECDsa.Create(EcKeyHelper.GetECParameters(blob)))
		{
			ImportFromPrivateKeyInfo(ecdsa.ExportPkcs8PrivateKey(), null);
		}
		_algorithmId = algorithmId;
	}

	/// <summary>
	/// The curve, point and private scalar of an elliptic-curve key. The platform reads version 0
	/// PrivateKeyInfo only, so the key goes to it without the public key.
	/// </summary>
	internal EcKeyBlob GetBlob()
	{
		EnsureKey();
		byte[] info = Asn1Element.Sequence(
			Asn1Element.Integer(0),
			Asn1Element.FromEncoded(_algorithm.GetEncoded()),
			Asn1Element.OctetString(_privateKey)).GetEncoded();
		using (ECDsa ecdsa = ECDsa.Create())
		{
			ecdsa.ImportPkcs8PrivateKey(info, out _);
			return EcKeyHelper.FromParameters(ecdsa.ExportParameters(true));
		}
	}

	/// <summary>
	/// The algorithm the key is meant for, when it was given.
	/// </summary>
	public AsymmetricKeyAlgorithmId? AlgorithmId { get { return _algorithmId; } }
}
