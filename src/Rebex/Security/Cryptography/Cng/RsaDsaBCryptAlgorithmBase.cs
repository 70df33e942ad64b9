/*
 * A signing base shared by BCrypt asymmetric algorithms such as RsaBCryptAlgorithm: SignHash and
 * VerifyHash refuse to run on a disposed object, then pass straight to DoSignHash and
 * DoVerifyHash.
 */
namespace Rebex.Security.Cryptography.Cng;

internal abstract class RsaDsaBCryptAlgorithmBase : BCryptAsymmetricAlgorithmBase, ISignatureProvider, IKeyProvider {
	protected RsaDsaBCryptAlgorithmBase(BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
		: base(algorithmDescriptor) {
	}

	public virtual byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters) {
		ThrowIfDisposed();
		return DoSignHash(hash, signVerifyParameters);
	}

	public virtual bool VerifyHash(byte[] hash, byte[] signature, SignVerifyParameters signVerifyParameters) {
		ThrowIfDisposed();
		return DoVerifyHash(hash, signature, signVerifyParameters);
	}
}
