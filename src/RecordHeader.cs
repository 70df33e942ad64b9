/// <summary>
/// Holds the three fields of a record header as an immutable value, with equality and hashing over
/// all three and a static bound check for lengths.
/// </summary>
internal struct RecordHeader : System.IEquatable<RecordHeader>
{
    [SensitiveData]
    private ContentType contentType;
    [SensitiveData]
    private ProtocolVersion3 legacyRecordVersion;
    [SensitiveData]
    private ushort length;

    public RecordHeader(ContentType contentType, ProtocolVersion3 legacyRecordVersion, ushort length)
    {
        this.contentType = contentType;
        this.legacyRecordVersion = legacyRecordVersion;
        this.length = length;
    }

    public ContentType ContentType
    {
        get
        {
            return contentType;
        }
    }

    public ProtocolVersion3 LegacyRecordVersion
    {
        get
        {
            return legacyRecordVersion;
        }
    }

    public ushort Length
    {
        get
        {
            return length;
        }
    }

    public static bool IsValidLength(ushort value)
    {
        // The bound is inclusive: IsValidLength(16640) is true and IsValidLength(16641) is false.
        // The constructor does not call this, so a header can still hold any ushort length.
        return value <= 16640;
    }

    public bool Equals(RecordHeader other)
    {
        return ContentType == other.ContentType && LegacyRecordVersion == other.LegacyRecordVersion && Length == other.Length;
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        return obj is RecordHeader && Equals((RecordHeader)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Mixes the fields the same way as Record.GetHashCode, with Length taking the place of
            // the payload hash.
            return (((byte)ContentType * 397) ^ (ushort)LegacyRecordVersion) * 397 ^ Length.GetHashCode();
        }
    }
}
