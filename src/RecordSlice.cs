/// <summary>
/// Pairs a Record with an int offset, forwarding Payload and ContentType from the record and
/// deriving End from the offset and the payload.
/// </summary>
internal struct RecordSlice : System.IEquatable<RecordSlice>
{
    [SensitiveData]
    private int offset;
    [SensitiveData]
    private Record record;

    public RecordSlice(Record record, int offset)
    {
        this = default(RecordSlice);
        this.offset = offset;
        this.record = record;
    }

    public ByteSegment<byte> Payload
    {
        get
        {
            return record.Payload;
        }
    }

    public ContentType ContentType
    {
        get
        {
            return record.ContentType;
        }
    }

    public int Offset
    {
        get
        {
            return offset;
        }
    }

    public int End
    {
        get
        {
            // Offset plus Payload.ylo: offset 100 and ylo 50 give End 150. The int addition has no
            // range check here.
            return Payload.ylo + Offset;
        }
    }

    public Record Record
    {
        get
        {
            return record;
        }
    }

    public bool Equals(RecordSlice other)
    {
        // Compares Payload, ContentType and Offset, and the record's LegacyVersion takes no part;
        // GetHashCode uses the same three fields, so equal slices hash alike.
        return Payload.Equals(other.Payload) && ContentType == other.ContentType && Offset.Equals(other.Offset);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        return obj is RecordSlice && Equals((RecordSlice)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return (Payload.GetHashCode() * 397 ^ (byte)ContentType) * 397 ^ Offset.GetHashCode();
        }
    }
}
