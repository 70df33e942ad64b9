/*
 * Binds the shared BCrypt symmetric-algorithm base to AES in ECB chaining mode, or to a supplied
 * descriptor.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Cng;

namespace Rebex.Security.Cryptography.Cng
{
	internal class AesEcbBCryptAlgorithm : BCryptSymmetricAlgorithmBase
	{
		internal AesEcbBCryptAlgorithm() : base(BCryptAlgorithmName.Aes, "ChainingModeECB")
		{
		}

		internal AesEcbBCryptAlgorithm(BCryptSymmetricAlgorithmDescriptor bCryptSymmetricAlgorithmDescriptor) : 
			base(bCryptSymmetricAlgorithmDescriptor)
		{
		}

		internal override ICryptoTransform CreateTransform(RecordState transformMode, byte[] key, byte[] iv)
		{
			// ECB chains no blocks, so any IV given is dropped and null goes to the base
			// transform.
			return base.CreateTransform(transformMode, key, null);
		}
	}
}
