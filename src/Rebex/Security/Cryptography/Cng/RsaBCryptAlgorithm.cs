/*
 * An RSA algorithm over BCrypt that states which padding and hash combinations it accepts. It adds
 * encryption and decryption on top of the shared signing base.
 */
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Cng;

internal class RsaBCryptAlgorithm : RsaDsaBCryptAlgorithmBase, IAsymmetricCipher {
	public RsaBCryptAlgorithm(BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
		: base(algorithmDescriptor) {
	}

	public override bool IsSupported(SignVerifyParameters signVerifyParameters) {
		// Pkcs1 accepts any hash except MD5SHA1. Pss2 also needs the mask-generation hash to equal
		// the signing hash. Any other padding mode is refused.
		switch (signVerifyParameters.PaddingMode) {
		case KeyExchangeStatus.Pkcs1:
			return !(signVerifyParameters.HashAlgorithm == SignatureHashAlgorithm.MD5SHA1);
		case KeyExchangeStatus.Pss2:
			if (!(signVerifyParameters.HashAlgorithm == signVerifyParameters.MaskGenHashAlgorithm)) {
				return false;
			}
			return !(signVerifyParameters.HashAlgorithm == SignatureHashAlgorithm.MD5SHA1);
		default:
			return false;
		}
	}

	public override bool IsSupported(PaddingInfo paddingInfo) {
		return paddingInfo.HashAlgorithm == paddingInfo.MaskGenHashAlgorithm;
	}

	public virtual byte[] Encrypt(byte[] rgb, PaddingInfo paddingInfo) {
		ThrowIfDisposed();
		return DoEncrypt(rgb, paddingInfo);
	}

	public virtual byte[] Decrypt(byte[] rgb, PaddingInfo paddingInfo) {
		ThrowIfDisposed();
		return DoDecrypt(rgb, paddingInfo);
	}
}
