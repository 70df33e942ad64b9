using System;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Certificate's NotBefore / NotAfter time range.
/// </summary>
internal class CertificateValidity : IAsn1Node
{
    private GeneralizedTimeValue notBefore;
    private GeneralizedTimeValue notAfter;

    /// <summary>
    /// Default constructor.
    /// </summary>
    internal CertificateValidity()
    {
    }

    /// <summary>
    /// Constructor (overloaded). Initializes fields by specified value.
    /// </summary>
    internal CertificateValidity(DateTime notBefore, DateTime notAfter)
    {
        this.notBefore = new GeneralizedTimeValue(notBefore);
        this.notAfter = new GeneralizedTimeValue(notAfter);
    }

    /// <summary>
    /// NotBefore time.
    /// </summary>
    public DateTime NotBefore
    {
        // Dereferences the field, so this needs the dated constructor or a completed read first.
        get { return this.notBefore.Value; }
    }

    /// <summary>
    /// NotAfter time.
    /// </summary>
    public DateTime NotAfter
    {
        get { return this.notAfter.Value; }
    }

    void IAsn1Node.Begin(Asn1Type tag, bool explicitTag, int lowTag)
    {
        Asn1Encoder.ReadSequence(Asn1Type.Sequence, tag, explicitTag);
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type tag, bool explicitTag, int lowTag)
    {
        // Children are matched by position: first the start date, then the end date; later
        // children get no node.
        switch (lowTag)
        {
            case 0:
                this.notBefore = new GeneralizedTimeValue();
                return this.notBefore;
            case 1:
                this.notAfter = new GeneralizedTimeValue();
                return this.notAfter;
        }

        // we have no clue what this node is
        return null;
    }

    /// <summary>
    /// The dates arrive as child nodes, so the sequence's own bytes are not needed.
    /// </summary>
    void IAsn1Node.GrowNode(byte[] bytes, int offset, int length)
    {
        // discard
    }

    void IAsn1Node.Finish()
    {
        // check if it all got filled
        if (this.notBefore == null) throw new CryptographicException("Effective date not found in certificate.");
        if (this.notAfter == null) throw new CryptographicException("Expiration date not found in certificate.");
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        // Same order CreateNode expects, so saved output reads back into the same fields.
        writer.WriteValue(new IAsn1Node[] { this.notBefore, this.notAfter });
    }
}
