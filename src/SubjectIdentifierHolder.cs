/*
 * Wraps one of two identifier forms in a context-tagged node: a SubjectIdentifier under tag 0, or
 * an octet-string key identifier under tag 2.
 */
using Rebex.Security.Cryptography.Asn1;

internal class SubjectIdentifierHolder
{
    private SubjectIdentifier _subject;
    private Asn1OctetString _keyIdentifier;
    private IAsn1Node _node;

    public SubjectIdentifierHolder(SubjectIdentifier subject)
    {
        _subject = subject;
        _node = new TaggedNode(_subject, 0, Asn1Type.Sequence);
    }

    public SubjectIdentifierHolder(Asn1OctetString keyIdentifier)
    {
        _keyIdentifier = keyIdentifier;
        _node = new TaggedNode(_keyIdentifier, 2, Asn1Type.OctetString);
    }

    /// <summary>
    /// Gets the identifier held by this instance.
    /// </summary>
    public NodeResult2 GetIdentifier()
    {
        // Every constructor sets at most one of the two fields, so at most one branch matches; the
        // default case of the kind-based constructor sets neither, and this returns null.
        if (_subject != null)
            return new NodeResult2(_subject);
        if (_keyIdentifier != null)
            return new NodeResult2(_keyIdentifier);
        return null;
    }

    public SubjectIdentifierHolder(int kind)
    {
        // Kind 65536 builds an empty tag 0 subject form and 65538 an empty tag 2 key form, ready
        // to be filled by parsing; any other value gives EmptyNode.pmz.
        switch (kind)
        {
            case 65536:
                _subject = new SubjectIdentifier();
                _node = new TaggedNode(_subject, 0, Asn1Type.Sequence);
                break;

            case 65538:
                _keyIdentifier = new Asn1OctetString();
                _node = new TaggedNode(_keyIdentifier, 2, Asn1Type.OctetString);
                break;

            default:
                _node = EmptyNode.pmz;
                break;
        }
    }

    /// <summary>
    /// Gets the node that represents the held identifier.
    /// </summary>
    public IAsn1Node GetNode() => _node;
}
