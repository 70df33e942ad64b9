namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Asymmetric key algorithm identifier.
	/// </summary>
	public enum AsymmetricKeyAlgorithmId
	{
		RSA = 1,
		DSA = 2,
		DiffieHellman = 3,
		ECDsa = 4,
		ECDH = 5,
		EdDsa = 6,
	}
}
