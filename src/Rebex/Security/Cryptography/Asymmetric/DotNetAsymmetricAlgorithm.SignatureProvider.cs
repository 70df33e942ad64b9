namespace Rebex.Security.Cryptography.Asymmetric
{
	/// <summary>
	/// The signing members of DotNetAsymmetricAlgorithm are those of ISignatureProvider.
	/// </summary>
	internal abstract partial class DotNetAsymmetricAlgorithm : ISignatureProvider
	{
	}
}
