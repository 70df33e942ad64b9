/*
 * Reads and writes the early data extension. Its body is a two-byte length, followed by a
 * four-byte maximum early data size when that length is nonzero. A null size stands for the short
 * form, which has only the length field.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class EarlyDataExtension : HandshakeExtension, IEquatable<EarlyDataExtension>
{
    [SensitiveData]
    private uint? maxEarlyDataSize;
    private ushort cachedLength;

    public EarlyDataExtension(uint? maxEarlyDataSize, HandshakeType2 messageType) : base(ExtensionType.EarlyData, messageType)
    {
        this.maxEarlyDataSize = maxEarlyDataSize;
    }

    public EarlyDataExtension(ByteSegment<byte> data, HandshakeType2 messageType) : base(ExtensionType.EarlyData, data, messageType)
    {
        this.Init();
    }

    public uint? MaxEarlyDataSize => this.maxEarlyDataSize;

    private void Init()
    {
        using (var reader = BufferPool2.Shared.Rent(this.Data))
        {
            var length = reader.ReadUInt16();
            // Any nonzero length makes the reader take exactly four more bytes. For example, 00 04
            // 00 00 40 00 yields 16384, while 00 00 yields null.
            this.maxEarlyDataSize = length != 0 ? reader.ReadUInt32() : (uint?)null;

            // Bytes left after the optional size make the data invalid.
            if (!ReaderExtensions.IsAtEnd(reader))
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
        }
    }

    public bool Equals(EarlyDataExtension other)
    {
        // Two instances that both carry no size compare equal, because the nullable comparison
        // treats null == null as true.
        return this.maxEarlyDataSize == other.MaxEarlyDataSize;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        return obj is EarlyDataExtension extension && this.Equals(extension);
    }

    public override int GetHashCode()
    {
        return this.MaxEarlyDataSize.GetHashCode();
    }

    protected override ushort ComputeDataLength()
    {
        // The body is either the four-byte size or nothing. The base adds 4 for the type and the
        // length prefix that WriteData writes.
        this.cachedLength = this.maxEarlyDataSize.HasValue ? (ushort)4 : (ushort)0;
        return this.cachedLength;
    }

    protected override void WriteData(PacketWriter writer)
    {
        // cachedLength is set by ComputeDataLength. The base runs it through GetEncodedLength or
        // WriteContent before WriteData.
        writer.WriteUInt16(this.cachedLength);
        if (this.maxEarlyDataSize.HasValue)
            writer.WriteUInt32(this.maxEarlyDataSize.Value);
    }
}
