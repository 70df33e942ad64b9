using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Collection (list) of Asn1.Extension.
/// </summary>
internal class ExtensionList : Asn1Collection<Asn1Codec>, IAsn1Node
{
    /// <summary>
    /// Constructor.
    /// </summary>
    internal ExtensionList()
        : base(Asn1Type.Sequence)
    {
    }

    /// <summary>
    /// Every child, whatever its tag, becomes a new codec appended in reading order.
    /// </summary>
    IAsn1Node IAsn1Node.CreateNode(Asn1Type tag, bool explicitTag, int lowTag)
    {
        Asn1Codec item = new Asn1Codec();
        this.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Object identifier of an indexed item.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("Extension")]
    public new ObjectIdentifier this[int index]
    {
        get { return base[index].Node; }
        set
        {
            if (value == null) throw new System.ArgumentNullException("value");

            // Replaces the whole codec instead of changing the stored one.
            base[index] = new Asn1Codec(value);
        }
    }
}
