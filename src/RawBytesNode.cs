using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Octet string value wrapped in a context-specific tag.
/// </summary>
internal class RawBytesNode : IAsn1Node
{
    private Asn1OctetString value;

    /// <summary>
    /// Constructor. Initializes the value by specified bytes.
    /// </summary>
    public RawBytesNode(byte[] bytes)
    {
        this.value = new Asn1OctetString(bytes);
    }

    /// <summary>
    /// Raw bytes.
    /// </summary>
    public byte[] Bytes
    {
        get
        {
            // Null when built by the parameterless constructor and no matching child was read.
            if (this.value == null) return null;
            return this.value.PrimitiveValue;
        }
    }

    internal RawBytesNode()
    {
    }

    /// <summary>
    /// Starting to read the sequence.
    /// </summary>
    void IAsn1Node.Begin(Asn1Type tag, bool explicitTag, int lowTag)
    {
        Asn1Encoder.ReadSequence(Asn1Type.Sequence, tag, explicitTag);
    }

    /// <summary>
    /// Just fill.
    /// </summary>
    IAsn1Node IAsn1Node.CreateNode(Asn1Type tag, bool explicitTag, int lowTag)
    {
        // Only this one child is kept; it is read as an octet string under tag 0, and every other
        // child gets no node.
        if (lowTag == 65536)
        {
            this.value = new Asn1OctetString();
            return new TaggedNode(this.value, 0, Asn1Type.OctetString);
        }

        return null;
    }

    /// <summary>
    /// Node's data (buffers) event.
    /// </summary>
    void IAsn1Node.GrowNode(byte[] bytes, int offset, int length)
    {
    }

    /// <summary>
    /// Reading has finished.
    /// </summary>
    void IAsn1Node.Finish()
    {
    }

    /// <summary>
    /// Saving.
    /// </summary>
    void IAsn1Node.Save(Asn1Writer writer)
    {
        // Wrapped the same way as in CreateNode, so saved output reads back into this field.
        writer.WriteValue(new IAsn1Node[] { new TaggedNode(this.value, 0, Asn1Type.OctetString) });
    }
}
