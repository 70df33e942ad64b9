/*
 * An elliptic-curve signing algorithm on the BCrypt base class. Each public method checks disposal
 * and then passes the hash and parameters to the base sign or verify routine.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Cng;

#nullable disable
namespace Rebex.Security.Cryptography.Cng;

internal class EcdsaBCryptAlgorithm : 
  BCryptAsymmetricAlgorithmBase,
  ISignatureProvider,
  IKeyProvider
{
  public EcdsaBCryptAlgorithm(
    BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
    : base(algorithmDescriptor)
  {
  }

  public override bool IsSupported(SignVerifyParameters signVerifyParameters)
  {
    this.ThrowIfDisposed();
    // Every hash except MD5SHA1 is accepted, but only when nbk is auj.
    return signVerifyParameters.nbk == KeyExchangeStatus.auj && signVerifyParameters.HashAlgorithm != SignatureHashAlgorithm.MD5SHA1;
  }

  public virtual byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters)
  {
    this.ThrowIfDisposed();
    return this.DoSignHash(hash, signVerifyParameters);
  }

  public virtual bool VerifyHash(byte[] hash, byte[] signature, SignVerifyParameters signVerifyParameters)
  {
    this.ThrowIfDisposed();
    return this.DoVerifyHash(hash, signature, signVerifyParameters);
  }
}
