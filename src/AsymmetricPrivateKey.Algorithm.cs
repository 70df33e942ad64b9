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
	/// The algorithm the key is meant for, when it was given.
	/// </summary>
	public AsymmetricKeyAlgorithmId? AlgorithmId { get { return _algorithmId; } }
}
