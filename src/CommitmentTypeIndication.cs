/*
 * Holds one object identifier and converts it to and from an ASN.1 SEQUENCE through the IAsn1Node
 * callbacks. While decoding, Load has the encoder call Begin to check the outer tag, then
 * CreateNode for each child by position, then Finish. ToArray has Asn1Writer call Save. Only the
 * child at index 0 is given a node, because CreateNode returns null for any other index.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Implementation of the CommitmentTypeIndication value, which indicates the commitment made by the signer
/// when the signature was created.
/// </summary>
internal class CommitmentTypeIndication : IAsn1Node
{
    public const string CommitmentTypeOid = "1.2.840.113549.1.9.16.2.16";

    /// <summary>
    /// Each decode of index 0 replaces this codec, so CommitmentTypeId returns the last identifier
    /// parsed.
    /// </summary>
    private Asn1Codec _commitmentTypeId;

    public ObjectIdentifier CommitmentTypeId
    {
        get { return _commitmentTypeId.Value; }
    }

    public CommitmentTypeIndication(ObjectIdentifier commitmentTypeId)
    {
        _commitmentTypeId = new Asn1Codec(commitmentTypeId);
    }

    /// <summary>
    /// This constructor is for Load, which fills the empty codec from encoded data.
    /// </summary>
    internal CommitmentTypeIndication()
    {
        _commitmentTypeId = new Asn1Codec();
    }

    public byte[] ToArray() => Asn1Writer.Serialize(this);
    internal void Load(byte[] data) => Asn1Encoder.Deserialize(this, data);

    void IAsn1Node.Begin(Asn1Type asn1type, bool constructed, int level)
    {
        Asn1Encoder.Expect(Asn1Type.Sequence, asn1type, constructed);
    }
    IAsn1Node IAsn1Node.CreateNode(Asn1Type asn1type, bool constructed, int index)
    {
        if (index == 0)
        {
            _commitmentTypeId = new Asn1Codec();
            return _commitmentTypeId;
        }
        return null;
    }
    void IAsn1Node.GrowNode(byte[] data, int index, int length)
    {
    }
    void IAsn1Node.Finish()
    {
        // Reports input whose sequence did not supply the required identifier.
        if (_commitmentTypeId == null)
            throw new CryptographicException("CommitmentTypeIndication does not contain commitment type ID.");
    }
    void IAsn1Node.Save(Asn1Writer writer)
    {
        writer.WriteConstructed(Asn1Type.Sequence, new IAsn1Node[] { _commitmentTypeId });
    }
}
