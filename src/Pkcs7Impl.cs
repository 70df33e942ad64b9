/*
 * Models a PKCS#7 ContentInfo in two forms. ContentInfo gives callers a content type and content
 * data, and ContentInfoNode maps these to and from an ASN.1 SEQUENCE holding the type and, when
 * present, the content. ContentInfoNode gets the ContentData object that ContentInfo.GetContent
 * returns, or it can leave the content out. ContentDataSequence only writes: it wraps content in a
 * SEQUENCE, and each of its reading callbacks throws NotSupportedException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Non strong-typed representation of PKCS#7 <strong>ContentInfo</strong> object.
/// </summary>
internal class ContentInfo
{
    private readonly ObjectIdentifier _contentType;
    private readonly ContentData _content;
    /// <summary>
    /// This caches the result of the obsolete Content getter. Each accessor that hands out the
    /// content, its collection or its stream sets it back to null, so the next Content read builds
    /// it again from _content.
    /// </summary>
    private byte[] _bytes;

    public ContentInfo(ObjectIdentifier contentType, byte[] content)
    {
        if (contentType == null) throw new ArgumentNullException("contentType");
        if (content == null) throw new ArgumentNullException("content");
        _contentType = contentType;
        _content = new ContentData(content);
    }

    internal ContentInfo(ObjectIdentifier contentType, ContentData content)
    {
        if (contentType == null) throw new ArgumentNullException("contentType");
        if (content == null) throw new ArgumentNullException("content");
        _contentType = contentType;
        _content = content;
    }

    /// <summary>
    /// Uses the same fixed default content type that the MemoryBuffer and parameterless
    /// constructors set.
    /// </summary>
    public ContentInfo(byte[] data)
        : this(new ObjectIdentifier("1.2.840.113549.1.7.1"), data)
    {
    }

    internal ContentInfo(MemoryBuffer buffer)
    {
        _contentType = new ObjectIdentifier("1.2.840.113549.1.7.1");
        _content = new ContentData(buffer);
    }

    internal ContentInfo()
    {
        _contentType = new ObjectIdentifier("1.2.840.113549.1.7.1");
        _content = new ContentData(new byte[0]);
    }

    public ObjectIdentifier ContentType
    {
        get { return _contentType; }
    }

    /// <summary>
    /// Gets the raw content of this instance.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [Obsolete("This property has been deprecated. Please use ToArray() method instead.", false)]
    public byte[] Content
    {
        get
        {
            // The array is built on the first read and the same array is returned until one of the
            // accessors below clears it.
            if (_bytes == null)
                _bytes = _content.ToArray();
            return _bytes;
        }
    }

    public byte[] ToArray() => _content.ToArray();
    public void WriteTo(Stream stream) => _content.WriteTo(stream);

    internal IIndexedCollection<byte> ToAsnBytes()
    {
        // Content reached through this collection may change, so the cached array is dropped.
        _bytes = null;
        return _content.AsCollection();
    }

    internal ContentData GetContent()
    {
        _bytes = null;
        return _content;
    }

    internal void CopyContent(Action<byte[], int> writeFunc)
    {
        _bytes = null;
        _content.CopyBytes(writeFunc);
    }

    public Stream GetContentStream()
    {
        _bytes = null;
        return _content.GetValueStream();
    }
}

/// <summary>
/// ASN.1 node of a PKCS#7 <strong>ContentInfo</strong> object.
/// </summary>
internal class ContentInfoNode : IAsn1Node
{
    private Asn1Codec _contentType;
    private ContentData _content;

    public ContentInfoNode()
    {
    }

    /// <summary>
    /// A null contentInfo gives a node with only the default content type. With omitContent the
    /// type is kept but _content stays null, so Save writes a sequence with one element.
    /// </summary>
    public ContentInfoNode(ContentInfo contentInfo, bool omitContent)
    {
        if (contentInfo == null)
        {
            _contentType = new Asn1Codec("1.2.840.113549.1.7.1");
            return;
        }

        _contentType = new Asn1Codec(contentInfo.ContentType);
        if (!omitContent)
            _content = contentInfo.GetContent();
    }

    public Asn1Codec ContentType
    {
        get { return _contentType; }
    }

    public ContentData GetContent() => _content;
    public void SetContent(ContentData content) => _content = content;

    public ContentInfoNode Clone()
    {
        ContentInfoNode clone = new ContentInfoNode();
        // The clone shares the type codec, but it gets its own copy of the content when content is
        // present.
        clone._contentType = _contentType;
        if (_content != null)
            clone._content = _content.Clone();
        return clone;
    }

    void IAsn1Node.Begin(Asn1Type asn1type, bool constructed, int level)
    {
        Asn1Encoder.Expect(Asn1Type.Sequence, asn1type, constructed);
    }
    IAsn1Node IAsn1Node.CreateNode(Asn1Type asn1type, bool constructed, int index)
    {
        if (index == 0)
        {
            _contentType = new Asn1Codec();
            return _contentType;
        }
        // Content is read only for the child reported as index 65536. It is wrapped in a
        // NodeAdapter with argument 0, the same wrapping Save uses to write it.
        if (index == 65536)
        {
            _content = new ContentData();
            return new NodeAdapter(_content, 0);
        }
        return null;
    }
    void IAsn1Node.GrowNode(byte[] data, int index, int length)
    {
    }
    void IAsn1Node.Finish()
    {
        // Content is optional, but the type is required.
        if (_contentType == null)
            throw new CryptographicException("Content info does not contain a type.");
    }
    void IAsn1Node.Save(Asn1Writer writer)
    {
        if (_content == null)
        {
            writer.WriteSequence(new IAsn1Node[] { _contentType });
            return;
        }
        writer.WriteSequence(new IAsn1Node[] { _contentType, new NodeAdapter(_content, 0) });
    }
}

/// <summary>
/// Write-only ASN.1 node that wraps content data in a sequence.
/// </summary>
internal class ContentDataSequence : IAsn1Node
{
    private readonly ContentData _content;

    public ContentDataSequence(ContentData content) => _content = content;

    /// <summary>
    /// This node only writes, so using it as a decoding target throws an exception.
    /// </summary>
    void IAsn1Node.Begin(Asn1Type asn1type, bool constructed, int level) => throw new NotSupportedException();
    IAsn1Node IAsn1Node.CreateNode(Asn1Type asn1type, bool constructed, int index) => throw new NotSupportedException();
    void IAsn1Node.GrowNode(byte[] data, int index, int length) => throw new NotSupportedException();
    void IAsn1Node.Finish() => throw new NotSupportedException();
    void IAsn1Node.Save(Asn1Writer writer) => writer.WriteSequence(new IAsn1Node[] { _content });
}
