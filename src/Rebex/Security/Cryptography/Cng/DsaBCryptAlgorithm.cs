/*
 * Decides which signature requests a DSA-style key built on RsaDsaBCryptAlgorithmBase accepts,
 * based on the request's nbk value, hash algorithm and key size.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Cng;

#nullable disable
namespace Rebex.Security.Cryptography.Cng;

internal class DsaBCryptAlgorithm : RsaDsaBCryptAlgorithmBase
{
  public override bool IsSupported(SignVerifyParameters signVerifyParameters)
  {
    // Any request whose nbk is not auj is rejected regardless of hash.
    if (signVerifyParameters.nbk != KeyExchangeStatus.auj)
      return false;
    switch (signVerifyParameters.HashAlgorithm)
    {
      case SignatureHashAlgorithm.MD5:
      case SignatureHashAlgorithm.SHA1:
      case SignatureHashAlgorithm.MD4:
        // MD5, SHA1 and MD4 are accepted only up to KeySize 2048; a 3072 key with SHA1 returns
        // false.
        return this.KeySize <= 2048;
      case SignatureHashAlgorithm.SHA256:
      case SignatureHashAlgorithm.SHA384:
      case SignatureHashAlgorithm.SHA512:
        return true;
      default:
        return false;
    }
  }

  public DsaBCryptAlgorithm(
    BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
    : base(algorithmDescriptor)
  {
  }
}
