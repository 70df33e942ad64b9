/*
 * Maps each asymmetric algorithm family (ECDH, ECDSA, DSA, RSA and Diffie-Hellman) to a creator
 * that wraps the given descriptor in a new algorithm object typed as
 * BCryptAsymmetricAlgorithmBase. Every call builds a fresh instance, so these methods never share
 * state between callers, and the descriptor is passed through unchanged.
 */
namespace Rebex.Security.Cryptography.Cng
{
	internal static class BCryptAsymmetricAlgorithmFactories
	{
		public static BCryptAsymmetricAlgorithmBase CreateECDH( BCryptAsymmetricAlgorithmDescriptor algDescriptor )
		{
			return new EcdhBCryptAlgorithm( algDescriptor );
		}

		public static BCryptAsymmetricAlgorithmBase CreateECDSA( BCryptAsymmetricAlgorithmDescriptor algDescriptor )
		{
			return new EcdsaBCryptAlgorithm( algDescriptor );
		}

		public static BCryptAsymmetricAlgorithmBase CreateDSA( BCryptAsymmetricAlgorithmDescriptor algDescriptor )
		{
			return new DsaBCryptAlgorithm( algDescriptor );
		}

		public static BCryptAsymmetricAlgorithmBase CreateRSA( BCryptAsymmetricAlgorithmDescriptor algDescriptor )
		{
			return new RsaBCryptAlgorithm( algDescriptor );
		}

		public static BCryptAsymmetricAlgorithmBase CreateDiffieHellman( BCryptAsymmetricAlgorithmDescriptor algDescriptor )
		{
			return new DhBCryptAlgorithm( algDescriptor );
		}
	}
}
