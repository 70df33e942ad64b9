/*
 * A key-agreement algorithm on the BCrypt base class. It reports no signing support and rejects
 * PublicKeyInfo import. It exposes its raw public key, key material derivers and shared secrets
 * against another party's public key. KeyMaterial import and export are mapped to CNG key blobs
 * through KeyBlobConverter.
 */
using Rebex.Security.Cryptography.Cng;
using System;

#nullable disable
namespace Rebex.Security.Cryptography.Cng;

internal class DhBCryptAlgorithm : 
  BCryptAsymmetricAlgorithmBase,
  IKeyAgreementFactory,
  ISharedSecretProvider,
  IRawKeyProvider
{
  public DhBCryptAlgorithm(
    BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
    : base(algorithmDescriptor)
  {
  }

  public override bool IsSupported(SignVerifyParameters signVerifyParameters) => false;

  public byte[] GetRawPublicKey() => KeyBlobConverter.tnh(this.DoGetPublicKey());

  public virtual KeyMaterialDeriver GetKeyMaterialDeriver(byte[] otherRawPublicKey)
  {
    this.ThrowIfDisposed();
    return this.DoGetKeyMaterialDeriver(otherRawPublicKey);
  }

  public byte[] TryGetSharedSecret(byte[] otherPublicKey)
  {
    this.ThrowIfDisposed();
    return ByteArrayHelper.vvr(this.DoTryGetSharedSecret(otherPublicKey));
  }

  /// <summary>
  /// Precedence: non-empty blv imports a private blob, otherwise non-empty blw imports a public
  /// blob, otherwise a new key is generated from the parameters.
  /// </summary>
  public void FromParameters(KeyMaterial parameters)
  {
    if (parameters.blv != null && parameters.blv.Length != 0)
    {
      // The second argument is true for the private blob here and false for the public one below.
      byte[] blob = KeyBlobConverter.tnj(parameters, true, true);
      this.FromCngPrivateKeyBlob(blob);
      return;
    }
    if (parameters.blw != null && parameters.blw.Length != 0)
    {
      byte[] blob = KeyBlobConverter.tnj(parameters, false, true);
      this.FromCngPublicKeyBlob(blob);
    }
    else
      this.DoGenerateKey(parameters);
  }

  public override void FromPublicKey(PublicKeyInfo publicKeyInfo)
  {
    this.ThrowIfDisposed();
    throw new NotSupportedException();
  }

  public KeyMaterial ExportParameters(bool includePrivateParameters)
  {
    this.ThrowIfDisposed();
    // Exporting before any key exists generates one, so export never fails for lack of a key.
    if (!this.IsKeyCreated())
      this.DoGenerateKey(null);
    // Private parameters come back only if requested and present; a public-only key silently
    // yields public parameters even when private ones were asked for.
    return !includePrivateParameters || !this.HasPrivateKey ? KeyBlobConverter.tnf(this.DoGetPublicKey()) : KeyBlobConverter.tng(this.DoGetPrivateKey());
  }

  protected override byte[] ConvertOtherPartyRawPublicKeyToCngPublicKeyBlob(
    byte[] otherPublicKey)
  {
    // The other party's blob reuses this key's public parameters and replaces only blw, so every
    // other field comes from this key.
    KeyMaterial publicParameters = KeyBlobConverter.tnf(this.DoGetPublicKey());
    publicParameters.blw = otherPublicKey;
    return KeyBlobConverter.tnj(publicParameters, false, true);
  }
}
