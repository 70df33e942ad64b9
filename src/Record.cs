/// <summary>
/// Pairs a content type and a legacy protocol version with a payload segment as an immutable value;
/// Length is derived from the payload, and equality and hashing cover all three fields.
/// </summary>
internal struct Record : System.IEquatable<Record>
{
    [SensitiveData]
    private ContentType contentType;
    [SensitiveData]
    private ProtocolVersion3 legacyVersion;
    [SensitiveData]
    private ByteSegment<byte> payload;

    public Record(ContentType contentType, ByteSegment<byte> payload, ProtocolVersion3 legacyVersion)
    {
        this = default(Record);
        this.contentType = contentType;
        // The content type is handed to TlsHelpers.CheckContentType before legacyVersion and
        // payload are stored; if that call throws, no Record is produced.
        TlsHelpers.CheckContentType(contentType);
        this.legacyVersion = legacyVersion;
        this.payload = payload;
    }

    public ContentType ContentType
    {
        get
        {
            return contentType;
        }
    }

    public ProtocolVersion3 LegacyVersion
    {
        get
        {
            return legacyVersion;
        }
    }

    public ushort Length
    {
        get
        {
            return (ushort)Payload.ylo;
        }
    }

    public ByteSegment<byte> Payload
    {
        get
        {
            return payload;
        }
    }

    public bool Equals(Record other)
    {
        return ContentType == other.ContentType && LegacyVersion == other.LegacyVersion && Payload.Equals(other.Payload);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        return obj is Record && Equals((Record)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // For ContentType 1 and LegacyVersion 2: 1*397 ^ 2 = 399, then 399*397 = 158403 is
            // XORed with the payload hash; unchecked lets large products wrap instead of throwing.
            return (((byte)ContentType * 397) ^ (ushort)LegacyVersion) * 397 ^ Payload.GetHashCode();
        }
    }
}
