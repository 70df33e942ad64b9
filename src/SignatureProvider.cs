/*
 * Signs data with either a bare asymmetric key or a certificate's key, chosen at construction.
 * Each constructor derives the signature algorithm identifier and a signature format: EdDSA or
 * Ed25519 keys get an unspecified format, and all other keys get ASN.1. ComputeSignature takes the
 * hash algorithm from that identifier. It signs with the certificate when one was given and
 * otherwise with the key.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class SignatureProvider : ISignatureFormatter {
    private readonly CertificateInfo _certificationAuthority;
    private readonly AsymmetricKeyAlgorithm _asymmetric;

    private readonly AlgorithmIdentifier _signatureAlgorithm;
    private readonly SignatureFormat _signatureFormat;

    public AlgorithmIdentifier SignatureAlgorithmIdentifier => _signatureAlgorithm;

    public SignatureProvider(AsymmetricKeyAlgorithm algorithm, SignatureHashAlgorithm? signatureHashAlgorithm) {
        _asymmetric = algorithm;

        _signatureAlgorithm = algorithm.GetSignatureAlgorithmIdentifier(signatureHashAlgorithm);
        _signatureFormat = algorithm.Algorithm == AsymmetricKeyAlgorithmId.EdDsa ?
            SignatureFormat.Unspecified : SignatureFormat.Asn1;
    }

    public SignatureProvider(CertificateInfo certificationAuthority, SignatureHashAlgorithm? signatureHashAlgorithm) {
        _certificationAuthority = certificationAuthority;

        _signatureAlgorithm = AlgorithmIdentifier.CreateSignatureAlgorithm(
            certificationAuthority.GetKeyAlgorithmIdentifier(),
            signatureHashAlgorithm
        );
        _signatureFormat = certificationAuthority.KeyAlgorithm == KeyAlgorithm.ED25519 ?
            SignatureFormat.Unspecified : SignatureFormat.Asn1;
    }

    /// <summary>
    /// Sign forwards its input unchanged to ComputeSignature.
    /// </summary>
    public byte[] Sign(byte[] data) => ComputeSignature(data);

    public byte[] ComputeSignature(byte[] contents) {
        SignatureOptions signatureOptions;

        HashingAlgorithmId hashingAlgorithm = _signatureAlgorithm.GetHashingAlgorithmId(true);

        signatureOptions = new SignatureOptions();
        signatureOptions.HashAlgorithm = hashingAlgorithm;
        signatureOptions.SignatureFormat = _signatureFormat;

        // Each constructor sets only one of the two signer fields, so this null check decides
        // which one signs.
        if (_certificationAuthority != null) {
            return _certificationAuthority.SignData(
                contents,
                signatureOptions
            );
        }

        return _asymmetric.SignMessage(contents, signatureOptions);
    }
}
