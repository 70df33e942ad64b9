/*
 * Models the parameter sequences for the RC2 and CCM ciphers, each as a pair of fixed child nodes.
 * The decoder fills these nodes in place, or they are built from values for encoding. RC2 stores a
 * mapped code for its 40, 64 or 128 bit key size and maps it back on read. CCM stores a nonce and
 * an ICV length limited to 12 through 16. Both types route tags 0 and 1 to their two fields and
 * write them out between Begin and End.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Holds the RC2 algorithm parameters encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class Rc2Parameters : IAsn1Node {
    private readonly Asn1Value _effectiveKeyBits;
    private readonly Asn1OctetString _iv;

    public Rc2Parameters() {
        _effectiveKeyBits = new Asn1Value();
        _iv = new Asn1OctetString();
    }

    public Rc2Parameters(int effectiveKeyBits, byte[] iv) {
        switch (effectiveKeyBits) {
            case 40:
                // The mapping mirrors the getter: 40 is stored as 160 and read back as 40, and any
                // length other than 40, 64 or 128 is refused.
                effectiveKeyBits = 160;
                break;
            case 64:
                effectiveKeyBits = 120;
                break;
            case 128:
                effectiveKeyBits = 58;
                break;
            default:
                throw new CryptographicException("Invalid RC2 key length encountered.");
        }

        _effectiveKeyBits = new Asn1Value(effectiveKeyBits);
        _iv = new Asn1OctetString(iv, true);
    }

    /// <summary>
    /// Gets the specified RC2 key size in bits.
    /// </summary>
    /// <exception cref="CryptographicException">Invalid RC2 key length encountered.</exception>
    public int EffectiveKeyBits {
        get {
            // A decoded code outside 58, 120 and 160 raises an error instead of yielding a key
            // size.
            switch (_effectiveKeyBits.ToInt32()) {
                case 58:
                    return 128;
                case 120:
                    return 64;
                case 160:
                    return 40;
                default:
                    throw new CryptographicException(
                        "Invalid RC2 key length encountered."
                    );
            }
        }
    }

    /// <summary>
    /// Gets the initialization vector (IV).
    /// </summary>
    public byte[] Iv => _iv.Value;

    /// <exclude />
    void IAsn1Node.Begin(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        Asn1Encoder.ValidateSequence(Asn1Type.Sequence, enclosedBy, explicit_);
    }

    /// <exclude />
    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        switch (explicitTag) {
            case 0:
                // The existing fields are returned rather than new ones, so decoding fills the
                // objects created by the parameterless constructor.
                return _effectiveKeyBits;
            case 1:
                return _iv;
        }

        return null;
    }

    /// <exclude />
    void IAsn1Node.GrowNode(byte[] node, int nodeIndex, int nodeLength) { }
    void IAsn1Node.Finish() { }

    /// <exclude />
    void IAsn1Node.Save(Asn1Writer encoder) {
        // The two fields are written between Begin and End in the same order that CreateNode
        // assigns to tags 0 and 1.
        encoder.Begin();
        encoder.Join(
            new IAsn1Node[] { _effectiveKeyBits, _iv }
        );
        encoder.End();
    }
}

/// <summary>
/// Holds the CCM algorithm parameters encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class CcmParameters : IAsn1Node {
    private readonly Asn1OctetString _nonce;
    private readonly Asn1Value _icvLength;

    public CcmParameters() {
        _nonce = new Asn1OctetString();
        _icvLength = new Asn1Value();
    }

    public CcmParameters(byte[] nonce, int icvLength) {
        // A length of 16 passes, while 11 or 17 throws.
        if (icvLength < 12 || icvLength > 16) {
            throw new CryptographicException("Invalid ICVlen encountered.");
        }

        _nonce = new Asn1OctetString(nonce);
        _icvLength = new Asn1Value(icvLength);
    }

    /// <summary>
    /// Gets the specified ICV length in bytes.
    /// </summary>
    /// <exception cref="CryptographicException">Invalid ICVlen encountered.</exception>
    public int IcvLength {
        get {
            // Decoded data never passes through the constructor's check, so the 12 to 16 range is
            // enforced again on every read.
            int num = _icvLength.ToInt32();
            if (num < 12 || num > 16) throw new CryptographicException(
                "Invalid ICVlen encountered."
            );
            return num;
        }
    }

    /// <summary>
    /// Gets the nonce.
    /// </summary>
    public byte[] Nonce => _nonce.Value;

    /// <exclude />
    void IAsn1Node.Begin(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        Asn1Encoder.ValidateSequence(Asn1Type.Sequence, enclosedBy, explicit_);
    }

    /// <exclude />
    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        switch (explicitTag) {
            case 0:
                // As with the RC2 parameters, decoding writes into the fields the parameterless
                // constructor created.
                return _nonce;
            case 1:
                return _icvLength;
        }

        return null;
    }

    /// <exclude />
    void IAsn1Node.GrowNode(byte[] node, int nodeIndex, int nodeLength) { }
    void IAsn1Node.Finish() { }

    /// <exclude />
    void IAsn1Node.Save(Asn1Writer encoder) {
        encoder.Begin();
        encoder.Join(new IAsn1Node[] { _nonce, _icvLength });
        encoder.End();
    }
}
