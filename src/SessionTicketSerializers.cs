/// <summary>
/// Reads and writes SessionTicketMessage bodies in the same order on both sides: a 4-byte lifetime,
/// a 4-byte age add, a nonce with a 1-byte length, a ticket with a 2-byte length, then extensions.
/// </summary>
internal class EncryptedExtensionsReader : ExtensionsDeserializerBase<SessionTicketMessage>
{
    public EncryptedExtensionsReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
    {
    }

    protected override SessionTicketMessage ReadExtension(IBinaryReader reader, MessageHeader header)
    {
        uint ticketLifetime = reader.ReadUInt32();
        uint ticketAgeAdd = reader.ReadUInt32();
        byte nonceLength = reader.ReadByte();
        ByteSegment<byte> nonce = reader.ReadSegment(nonceLength);
        ushort ticketLength = reader.ReadUInt16();
        // Each segment's length comes from its own prefix, so a prefix of 0 gives an empty
        // segment.
        ByteSegment<byte> ticket = reader.ReadSegment(ticketLength);
        IExtensionCollection extensions = this.ReadExtensionList(reader, header);

        return new SessionTicketMessage(header, ticketLifetime, ticketAgeAdd, nonce, ticket, extensions);
    }
}

internal class EncryptedExtensionsWriter : MessageSerializerBase<SessionTicketMessage>
{
    protected override void WriteBody(PacketWriter writer, SessionTicketMessage message)
    {
        writer.WriteUInt32(message.TicketLifetime);
        writer.WriteUInt32(message.TicketAgeAdd);
        // The nonce must be at most 255 bytes and the ticket at most 65535 bytes for the cast
        // prefixes to match the bytes written after them.
        writer.WriteByte((byte)message.Nonce.Length);
        SegmentExtensions2.WriteSegment(writer, message.Nonce);
        writer.WriteUInt16((ushort)message.Ticket.Length);
        SegmentExtensions2.WriteSegment(writer, message.Ticket);
        WriteExtensions(writer, message);
    }

    public EncryptedExtensionsWriter()
    {
    }
}
