/*
 * These classes model a signed public key and challenge structure as two IAsn1Node classes whose
 * children are picked by position. The outer node keeps three children: a generic sequence, an
 * algorithm identifier and a signature value. Its Finish checks that all three exist, then passes
 * a new inner PublicKeyAndChallenge and the sequence's tuc bytes to Asn1Encoder.vix; the inner
 * node takes key info at index 0 and a challenge at index 1. VerifyChallenge checks the signature
 * over those same bytes before comparing challenge text.
 */
using System.Security.Cryptography;

internal class PublicKeyAndChallenge : IAsn1Node
{
    // Fields
    private PublicKeyInfo _publicKeyInfo;
    private Challenge _challenge;

    // Methods
    internal PublicKeyAndChallenge() { }

    public string ChallengeText { get { return this._challenge.ToString(); } }

    public RSAParameters GetRsaParameters()
    {
        return this._publicKeyInfo.mno();
    }

    public PublicKeyInfo PublicKeyInfo { get { return this._publicKeyInfo; } }

    void IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index)
    {
        Asn1Encoder.vja(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index)
    {
        // Only the child's position matters here; the type and constructed arguments are ignored.
        switch(index)
        {
        case 0 :
        {
            this._publicKeyInfo = new PublicKeyInfo();
            return this._publicKeyInfo;
        }
        case 1 :
        {
            this._challenge = new Challenge();
            return this._challenge;
        }
        default :
        {
            return null;
        }
        }
    }

    /// <summary>
    /// Left empty because all content of this node arrives through its two child nodes.
    /// </summary>
    void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Finish()
    {
        // Once Finish has passed, ChallengeText, GetRsaParameters and PublicKeyInfo can rely on
        // both fields being set.
        if(this._publicKeyInfo == null)
        {
            throw new CryptographicException("Public key info not found in public key and challenge.");
        }
        if(this._challenge == null)
        {
            throw new CryptographicException("Challenge not found in public key and challenge.");
        }
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        // Children are written in the same order CreateNode assigns indexes, key info first and
        // challenge second.
        writer.tsn(new IAsn1Node[] {
            this._publicKeyInfo,
            this._challenge
        });
    }

}

internal class SignedPublicKeyAndChallenge : IAsn1Node
{
    // Fields
    private Asn1Sequence _publicKeyAndChallengeData;
    private Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier _signatureAlgorithm;
    private SignatureValue _signature;
    /// <summary>
    /// Stays null until Finish succeeds, because it is built only from the index 0 sequence there.
    /// </summary>
    private PublicKeyAndChallenge _publicKeyAndChallenge;

    // Methods
    public SignedPublicKeyAndChallenge(byte[] data)
    {
        // Every field is set only through this node's CreateNode and Finish callbacks, so this
        // call must succeed before any other member is used.
        Asn1Encoder.vix(this, data);
    }

    public bool VerifyChallenge(string challenge)
    {
        using(Rebex.Security.Cryptography.AsymmetricKeyAlgorithm AsymmetricKeyAlgorithm = new Rebex.Security.Cryptography.AsymmetricKeyAlgorithm())
        {
            AsymmetricKeyAlgorithm.ImportKey(this._publicKeyAndChallenge.PublicKeyInfo);
            SignatureOptions signatureOptions = new SignatureOptions();
            signatureOptions.HashAlgorithm = this._signatureAlgorithm.GetHashingAlgorithmId(true);
            // The signature is checked over the tuc bytes of the sequence kept at index 0, not
            // over a fresh encoding of the inner object.
            if(AsymmetricKeyAlgorithm.VerifyMessage(this._publicKeyAndChallengeData.tuc, this._signature.ldb, signatureOptions))
            {
                // The challenge is compared only after the signature verifies, using ordinal,
                // case-sensitive string equality.
                if(this._publicKeyAndChallenge.ChallengeText == challenge)
                {
                    return true;
                }
            }
        }
        // Both a failed signature and a mismatched challenge end here, so the caller cannot tell
        // them apart.
        return false;
    }

    public PublicKeyInfo PublicKeyInfo { get { return this._publicKeyAndChallenge.PublicKeyInfo; } }

    void IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index)
    {
        Asn1Encoder.vja(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index)
    {
        switch(index)
        {
        case 0 :
        {
            // Kept as a generic sequence so its bytes stay available for signature checking;
            // Finish decodes them into a typed object afterwards.
            this._publicKeyAndChallengeData = new Asn1Sequence();
            return this._publicKeyAndChallengeData;
        }
        case 1 :
        {
            this._signatureAlgorithm = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
            return this._signatureAlgorithm;
        }
        case 2 :
        {
            this._signature = new SignatureValue();
            return this._signature;
        }
        default :
        {
            return null;
        }
        }
    }

    void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Finish()
    {
        if(this._publicKeyAndChallengeData == null)
        {
            throw new CryptographicException("Public key and challenge not found in SPKAC.");
        }
        if(this._signatureAlgorithm == null)
        {
            throw new CryptographicException("Signature algorithm not found in SPKAC.");
        }
        if(this._signature == null)
        {
            throw new CryptographicException("Signature not found in SPKAC.");
        }
        // The inner structure is decoded only after all three outer parts are confirmed present.
        this._publicKeyAndChallenge = new PublicKeyAndChallenge();
        Asn1Encoder.vix(this._publicKeyAndChallenge, this._publicKeyAndChallengeData.tuc);
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        writer.tsn(new IAsn1Node[] {
            this._publicKeyAndChallengeData,
            this._signatureAlgorithm,
            this._signature
        });
    }

}
