/*
 * Holds the outcome of deserializing one record: its RecordKind, content type, fragment and
 * remainder segments, the segment where the fragment starts, an optional header, an offset and a
 * nullable fragmentation flag. The constructor fixes every value through private setters. The only
 * later change is MarkKnownFragmentedHandshake, which sets a flag on the same instance. A shared
 * Default instance and the FromFragment factory both build results with RecordKind.tyi and
 * ByteSegment<byte>.otr segments.
 */
using System;

internal class DeserializeRecordResult
{
    private Optional<RecordHeader> headers;
    private int offset;
    private bool? handshakeFragmented;
    /// <summary>
    /// The constructor does not set this, so it starts false and becomes true only through
    /// MarkKnownFragmentedHandshake.
    /// </summary>
    private bool isKnownFragmentedHandshakeRecord;
    private RecordKind recordKind;
    private ByteSegment<byte> fragment;
    private ContentType contentType;
    private ByteSegment<byte> remainder;
    private ByteSegment<byte> fragmentStart;
    private static DeserializeRecordResult defaultResult;

    static DeserializeRecordResult()
    {
        // Built once when the type is first used and shared by every caller of Default; it carries
        // ContentType.ntu, whereas FromFragment uses default(ContentType).
        Default = new DeserializeRecordResult(RecordKind.tyi, ByteSegment<byte>.otr, ByteSegment<byte>.otr, ByteSegment<byte>.otr, ContentType.ntu, default(bool?), Optional<RecordHeader>.qfw, 0);
    }

    public DeserializeRecordResult(RecordKind type, ByteSegment<byte> fragment, ByteSegment<byte> remainder, ByteSegment<byte> fragmentStart, ContentType contentType, bool? handshakeFragmented, Optional<RecordHeader> headers, int offset = 0)
    {
        // A RecordKind equal to its default value is refused with ArgumentNullException; both
        // factories pass RecordKind.tyi explicitly.
        if (type == default(RecordKind)) throw new ArgumentNullException(nameof(type));
        RecordKind = type;
        Fragment = fragment;
        Remainder = remainder;
        FragmentStart = fragmentStart;
        ContentType = contentType;
        Headers = headers;
        Offset = offset;
        HandshakeFragmented = handshakeFragmented;
    }

    public Optional<RecordHeader> Headers
    {
        get
        {
            return headers;
        }
        private set
        {
            headers = value;
        }
    }

    public int Offset
    {
        get
        {
            return offset;
        }
        private set
        {
            offset = value;
        }
    }

    public bool? HandshakeFragmented
    {
        get
        {
            return handshakeFragmented;
        }
        private set
        {
            handshakeFragmented = value;
        }
    }

    public bool IsKnownFragmentedHandshakeRecord
    {
        get
        {
            return isKnownFragmentedHandshakeRecord;
        }
        private set
        {
            isKnownFragmentedHandshakeRecord = value;
        }
    }

    public RecordKind RecordKind
    {
        get
        {
            return recordKind;
        }
        private set
        {
            recordKind = value;
        }
    }

    public ByteSegment<byte> Fragment
    {
        get
        {
            return fragment;
        }
        private set
        {
            fragment = value;
        }
    }

    public ContentType ContentType
    {
        get
        {
            return contentType;
        }
        private set
        {
            contentType = value;
        }
    }

    public ByteSegment<byte> Remainder
    {
        get
        {
            return remainder;
        }
        private set
        {
            remainder = value;
        }
    }

    public ByteSegment<byte> FragmentStart
    {
        get
        {
            return fragmentStart;
        }
        private set
        {
            fragmentStart = value;
        }
    }

    public static DeserializeRecordResult Default
    {
        get
        {
            return defaultResult;
        }
        private set
        {
            defaultResult = value;
        }
    }

    public DeserializeRecordResult MarkKnownFragmentedHandshake()
    {
        if (ContentType != ContentType.ntt) throw new InvalidOperationException();
        IsKnownFragmentedHandshakeRecord = true;
        return this;
    }

    public override string ToString()
    {
        return StringFormatter.xhf("DeserializeRecordResult - ContentType: {0}, FragmentStart: {1}, IsKnownFragmentedHandshakeRecord: {2}, Type: {3}",
            ContentType, FragmentStart, IsKnownFragmentedHandshakeRecord, RecordKind);
    }

    public static DeserializeRecordResult FromFragment(ByteSegment<byte> fragmentStart)
    {
        return new DeserializeRecordResult(RecordKind.tyi, ByteSegment<byte>.otr, ByteSegment<byte>.otr, fragmentStart, default(ContentType), default(bool?), Optional<RecordHeader>.qfw, 0);
    }
}
