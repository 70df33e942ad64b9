/*
 * Adapts a BCrypt algorithm descriptor to IAsymmetricAlgorithmProvider. TryGetProvider is the only
 * way to build one. It returns null when the name is reported unsupported or no descriptor
 * matches; otherwise it returns a provider that keeps the descriptor. Each interface method asks
 * the descriptor for a new algorithm instance and loads or prepares a key on it before returning,
 * so instances are never shared.
 */
namespace Rebex.Security.Cryptography.Cng
{
	internal class BCryptAsymmetricAlgorithmProvider : Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider
	{
		private readonly BCryptAsymmetricAlgorithmDescriptor _descriptor;

		private BCryptAsymmetricAlgorithmProvider( BCryptAsymmetricAlgorithmDescriptor descriptor )
		{
			_descriptor = descriptor;
		}

		public static Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider TryGetProvider( string name )
		{
			if ( BCryptAsymmetricAlgorithmBase.IsSupported( name ) == AlgorithmSupportResult.NotSupported )
				return null;

			BCryptAsymmetricAlgorithmDescriptor foundDescriptor = BCryptAsymmetricAlgorithmDescriptor.TryFindDescriptorByComplexName( name, false );
			if ( foundDescriptor != null )
				return new BCryptAsymmetricAlgorithmProvider( foundDescriptor );

			return null;
		}

		Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithm Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider.CreateFromPrivateKey( AsymmetricPrivateKey privateKey )
		{
			BCryptAsymmetricAlgorithmBase alg = _descriptor.CreateAlgorithm();
			alg.FromPrivateKey( privateKey );
			return alg;
		}

		Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithm Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider.CreateFromPublicKey( PublicKeyInfo publicKey )
		{
			BCryptAsymmetricAlgorithmBase alg = _descriptor.CreateAlgorithm();
			alg.FromPublicKey( publicKey );
			return alg;
		}

		Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithm Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider.GenerateKey()
		{
			BCryptAsymmetricAlgorithmBase alg = _descriptor.CreateAlgorithm();
			// The public key returned here is discarded; the call matters only for what it does to
			// alg before alg is handed back.
			alg.GetPublicKey();
			return alg;
		}
	}
}
