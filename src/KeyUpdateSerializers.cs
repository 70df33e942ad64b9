/// <summary>
/// Reads and writes a KeyUpdate message body, which is a single byte holding the update request.
/// </summary>
internal class SingleByteMessageReader : ExtensionsDeserializerBase<KeyUpdateMessage>
{
    public SingleByteMessageReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
    {
    }

    protected override KeyUpdateMessage ReadExtension(IBinaryReader reader, MessageHeader header)
    {
        // The byte is cast to KeyUpdateRequest without a range check, so any value from 0 to 255
        // is accepted.
        KeyUpdateRequest request = (KeyUpdateRequest)reader.ReadByte();
        return new KeyUpdateMessage(header, request);
    }
}

internal class SingleByteMessageWriter : MessageSerializerBase<KeyUpdateMessage>
{
    /// <summary>
    /// Writes the request back as one byte, the layout the reader expects.
    /// </summary>
    protected override void WriteBody(PacketWriter writer, KeyUpdateMessage message) => writer.WriteByte((byte)message.UpdateRequest);

    public SingleByteMessageWriter()
    {
    }
}
