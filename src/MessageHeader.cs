/// <summary>
/// Holds a handshake message's type and 24-bit body length, both set once in the constructor after
/// TlsHelpers.CheckHandshakeType checks the type. LengthBytes optionally holds the four raw header
/// bytes that HandshakeMessage3 copies in when its RawPayload is set.
/// </summary>
internal class MessageHeader
{
    private ByteSegment<byte> lengthBytes;
    private HandshakeType2 messageType;
    private UInt24 bodyLength;

    public MessageHeader(HandshakeType2 messageType, UInt24 bodyLength)
    {
        TlsHelpers.CheckHandshakeType(messageType);

        this.MessageType = messageType;
        this.BodyLength = bodyLength;
    }

    public HandshakeType2 MessageType { get { return messageType; } private set { this.messageType = value; } }

    public HandshakeType2 axt => MessageType;

    public UInt24 BodyLength { get { return bodyLength; } private set { this.bodyLength = value; } }

    public ByteSegment<byte> LengthBytes
    {
        get { return lengthBytes; }
        set
        {
            // An empty value clears the field; any non-empty value must be exactly four bytes.
            if (!value.IsEmpty)
            {
                if (value.Length != 4)
                    throw new System.ArgumentException("value");
            }

            this.lengthBytes = value;
        }
    }

    public bool IsValidMessageType
    {
        get
        {
            // Only these five types count as valid; every other type, the pseudo types included,
            // returns false.
            switch (this.MessageType)
            {
                case HandshakeType2.ClientHello:
                case HandshakeType2.ServerHello:
                case HandshakeType2.EndOfEarlyData:
                case HandshakeType2.Finished:
                case HandshakeType2.KeyUpdate:
                    return true;

                default:
                    return false;
            }
        }
    }

    public override string ToString()
    {
        CodeWriter writer;

        writer = new CodeWriter();
        writer.OpenElement("Handshake");
        writer.AppendFieldLine("msg_type", TlsHelpers.GetHandshakeTypeName(this.MessageType));
        writer.AppendFieldLine("length", this.BodyLength);

        return writer.CloseElement().ToString();
    }
}
