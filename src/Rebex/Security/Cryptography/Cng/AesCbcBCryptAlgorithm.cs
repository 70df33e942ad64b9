/*
 * Binds the shared BCrypt symmetric-algorithm base to AES in CBC chaining mode, or to a descriptor
 * the caller supplies.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Cng;

namespace Rebex.Security.Cryptography.Cng
{
	internal class AesCbcBCryptAlgorithm : BCryptSymmetricAlgorithmBase
	{
		internal AesCbcBCryptAlgorithm() : base(BCryptAlgorithmName.Aes, "ChainingModeCBC")
		{
		}

		internal AesCbcBCryptAlgorithm(BCryptSymmetricAlgorithmDescriptor bCryptSymmetricAlgorithmDescriptor) : 
			base(bCryptSymmetricAlgorithmDescriptor)
		{
		}
	}
}
