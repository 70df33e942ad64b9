/*
 * Holds a certificate's basic constraints as an ASN.1 sequence of a CA flag and an optional
 * non-negative path length. Either the constructor sets these fields, or the reader calls Begin
 * and then CreateNode, which fills them. The getters read the fields, and Save writes them in
 * sequence order.
 */
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Basic constraints extension value.
/// </summary>
internal class BasicConstraints : IAsn1Node
{
    /// <summary>
    /// Stays null until a constructor or CreateNode sets it, so IsCa reports false when no flag was
    /// read.
    /// </summary>
    private Asn1Boolean cA;
    private Asn1Value pathLength;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public BasicConstraints()
    {
    }

    /// <summary>
    /// Constructor (overloaded). Initializes fields by specified value.
    /// </summary>
    public BasicConstraints(bool cA, int? pathLength = null)
    {
        if (pathLength.HasValue)
        {
            // Zero is accepted, while a negative value throws before either field is set.
            if (pathLength.Value < 0)
                throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("pathLength", (object)pathLength, "Argument is out of range of valid values.");

            this.pathLength = new Asn1Value(pathLength.Value);
        }

        this.cA = new Asn1Boolean(cA);
    }

    /// <summary>
    /// CA indicator.
    /// </summary>
    public bool IsCa
    {
        get
        {
            if (this.cA == null) return false;
            return this.cA.Value;
        }
    }

    /// <summary>
    /// PathLength, if specified.
    /// </summary>
    public int? PathLength
    {
        get
        {
            if (this.pathLength == null)
                return null;

            return this.pathLength.Int32Value;
        }
    }

    void IAsn1Node.Begin(Asn1Type tag, bool explicitTag, int lowTag)
    {
        Asn1Encoder.ReadSequence(Asn1Type.Sequence, tag, explicitTag);
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type tag, bool explicitTag, int lowTag)
    {
        // A lowTag of 0 is the CA flag and 1 is the path length; any other child gets null.
        switch (lowTag)
        {
            case 0: return this.cA = new Asn1Boolean();
            case 1: return this.pathLength = new Asn1Value();
        }

        return null;
    }

    void IAsn1Node.GrowNode(byte[] bytes, int offset, int length)
    {
    }

    void IAsn1Node.Finish()
    {
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        // With no path length, only the CA flag is written.
        if (this.pathLength == null)
        {
            writer.WriteValue(new IAsn1Node[] { this.cA });
            return;
        }

        writer.WriteValue(new IAsn1Node[] { this.cA, this.pathLength });
    }
}
