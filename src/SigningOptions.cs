/*
 * Holds the settings for producing a signature: the signer's certificate chain, the hash algorithm
 * for the signature (SHA-256 unless given), whether the signature is detached, and a flag set in
 * which one bit records whether certificates are included. Both constructors store the signer and
 * algorithm through the public setters.
 */
using System;
using Rebex.Security.Cryptography;

internal class SigningOptions
{
    private DigestFailureFlags _flags;
    private bool _detached;
    private CertificateChain _signer;
    private HashingAlgorithmId _signatureHashAlgorithm;

    internal DigestFailureFlags Flags => _flags;

    public bool IncludeCertificates
    {
        get { return (_flags & DigestFailureFlags.ket) == DigestFailureFlags.ket; }
        set
        {
            if (value)
            {
                _flags |= DigestFailureFlags.ket;
                return;
            }
            // Turning certificates off resets the whole flag set to zero, so any other bit held in
            // _flags is cleared as well, not only this one.
            _flags = 0;
        }
    }

    public bool Detached
    {
        get { return _detached; }
        set { _detached = value; }
    }

    public CertificateChain Signer
    {
        get { return _signer; }
        set { _signer = value; }
    }

    public HashingAlgorithmId SignatureHashAlgorithm
    {
        get { return _signatureHashAlgorithm; }
        set { _signatureHashAlgorithm = value; }
    }

    public SigningOptions(CertificateInfo signer = null, HashingAlgorithmId signatureHashAlgorithm = HashingAlgorithmId.SHA256)
    {
        Signer = signer == null ? null : CertificateChain.kwv(signer);
        SignatureHashAlgorithm = signatureHashAlgorithm;
    }

    public SigningOptions(CertificateChain signer, HashingAlgorithmId signatureHashAlgorithm = HashingAlgorithmId.SHA256)
    {
        Signer = signer;
        SignatureHashAlgorithm = signatureHashAlgorithm;
    }
}
