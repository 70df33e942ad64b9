/*
 * Decodes an identifier whose form is chosen when its element begins: Begin picks the inner node
 * from the depth value, keeps it in _node and forwards the same Begin call to it. CreateNode,
 * GrowNode and Finish then delegate to that node, and GetIdentifierValue reports whichever field
 * was set.
 */
using Rebex.Security.Cryptography.Asn1;

internal class SubjectIdentifierNode : IAsn1Node
{
    private const Asn1Type AnyType = (Asn1Type)(-1);

    private SubjectIdentifier _subject;
    private Asn1OctetString _keyIdentifier;
    private SubjectKeyId _subjectKeyId;
    private IAsn1Node _node;

    /// <summary>
    /// Gets the identifier that was read.
    /// </summary>
    public NodeResult2 GetIdentifierValue()
    {
        if (_subject != null)
            return new NodeResult2(_subject);
        if (_keyIdentifier != null)
            return new NodeResult2(_keyIdentifier);
        if (_subjectKeyId != null)
            return new NodeResult2(_subjectKeyId);
        return null;
    }

    public SubjectIdentifierNode() { }

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int depth)
    {
        Asn1Encoder.vja(AnyType, type, constructed);
        // Depth 0 gives an untagged SubjectIdentifier, 65536 a tag 0 octet-string key identifier,
        // and 65537 a tag 1 SubjectKeyId sequence; any other value falls back to EmptyNode.pmz,
        // for which GetIdentifierValue returns null.
        switch (depth)
        {
            case 0:
                _node = _subject = new SubjectIdentifier();
                break;

            case 65536:
                _keyIdentifier = new Asn1OctetString();
                _node = new TaggedNode(_keyIdentifier, 0, Asn1Type.OctetString);
                break;

            case 65537:
                _subjectKeyId = new SubjectKeyId();
                _node = new TaggedNode(_subjectKeyId, 1, Asn1Type.Sequence);
                break;

            default:
                _node = EmptyNode.pmz;
                break;
        }
        _node.Begin(type, constructed, depth);
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int depth)
    {
        if (_node != null)
            return _node.CreateNode(type, constructed, depth);
        return null;
    }

    void IAsn1Node.GrowNode(byte[] data, int offset, int count)
    {
        if (_node != null)
            _node.GrowNode(data, offset, count);
    }

    void IAsn1Node.Finish()
    {
        if (_node != null)
            _node.Finish();
    }

    /// <summary>
    /// Unlike the other members this has no null check, so Begin must have run before Save is
    /// called.
    /// </summary>
    void IAsn1Node.Save(Asn1Writer writer) => _node.Save(writer);
}
