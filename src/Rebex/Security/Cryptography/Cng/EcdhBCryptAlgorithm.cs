/*
 * An elliptic-curve key-agreement algorithm on the BCrypt base class that never signs. Each public
 * method checks disposal and then delegates to the base. A raw public key from the other party is
 * turned into a CNG public-key blob before use.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Cng;

#nullable disable
namespace Rebex.Security.Cryptography.Cng;

internal class EcdhBCryptAlgorithm : 
  BCryptAsymmetricAlgorithmBase,
  IKeyAgreementFactory,
  ISharedSecretProvider,
  IKeyProvider
{
  public EcdhBCryptAlgorithm(
    BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
    : base(algorithmDescriptor)
  {
  }

  public override bool IsSupported(SignVerifyParameters signVerifyParameters) => false;

  public virtual KeyMaterialDeriver GetKeyMaterialDeriver(byte[] otherPublicKey)
  {
    this.ThrowIfDisposed();
    return this.DoGetKeyMaterialDeriver(otherPublicKey);
  }

  public byte[] TryGetSharedSecret(byte[] otherPublicKey)
  {
    this.ThrowIfDisposed();
    return this.DoTryGetSharedSecret(otherPublicKey);
  }

  protected override byte[] ConvertOtherPartyRawPublicKeyToCngPublicKeyBlob(
    byte[] rawPublicKey)
  {
    // Only the exact name "ecdh-sha2-curve25519" sets this flag, which changes how the raw key is
    // converted.
    bool flag = this.AlgorithmDescriptor.ComplexName.Name == "ecdh-sha2-curve25519";
    BCryptAsymmetricAlgorithmTag tag = EcKeyBlobConverter.ToPublicKeyTag(this.AlgorithmDescriptor.ComplexName.AlgorithmTag);
    BCryptAsymmetricAlgorithmKeySize keySize = this.AlgorithmDescriptor.KeyInfo.KeySize;
    // The blob uses the public-key variant of this algorithm's tag and the key size in bytes, so
    // the raw key must match this curve.
    return EcKeyBlobConverter.ConvertRawPublicKeyToPublicKeyBlob(rawPublicKey, tag, keySize.SizeInBytes, flag);
  }
}
