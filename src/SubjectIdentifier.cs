/*
 * Reads and writes an ASN.1 SEQUENCE of an issuer distinguished name followed by a key identifier
 * value. While parsing, the decoder asks CreateNode for each child by position, and each call
 * replaces the matching field with a fresh empty node; Finish then requires both to have been
 * filled.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

internal class SubjectIdentifier : IAsn1Node
{
    private ContentInfoSequenceNode _issuer;
    private Asn1Value _keyIdentifier;

    public SubjectIdentifier() { }

    public SubjectIdentifier(DistinguishedName issuer, byte[] keyIdentifier)
    {
        _issuer = new ContentInfoSequenceNode(issuer);
        _keyIdentifier = new Asn1Value(keyIdentifier);
    }

    public DistinguishedName Issuer => _issuer.Attributes;

    public byte[] KeyIdentifier => _keyIdentifier.omr;

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int depth)
    {
        Asn1Encoder.vja(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int depth)
    {
        switch (depth)
        {
            case 0: return _issuer = new ContentInfoSequenceNode();
            case 1: return _keyIdentifier = new Asn1Value();
        }
        return null;
    }

    void IAsn1Node.GrowNode(byte[] data, int offset, int count) { }

    /// <summary>
    /// Runs after the sequence ends, so a sequence missing either child fails here instead of
    /// leaving a null field for Issuer or KeyIdentifier to dereference.
    /// </summary>
    void IAsn1Node.Finish()
    {
        if (_issuer == null)
            throw new CryptographicException("Subject identifier does not contain an issuer.");
        if (_keyIdentifier == null)
            throw new CryptographicException("Subject identifier does not contain a serial number.");
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        writer.tso(Asn1Type.Sequence, new IAsn1Node[] { _issuer, _keyIdentifier });
    }
}
