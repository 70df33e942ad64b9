/// <summary>
/// Represents the EndOfEarlyData handshake message, which has an empty body. A supplied header must
/// carry the EndOfEarlyData type, while a null one lets the base class build a zero-length header;
/// dispatch goes to the matching ProcessMessage overload.
/// </summary>
internal class EndOfEarlyDataMessage : HandshakeMessage3
{
    public EndOfEarlyDataMessage(MessageHeader header) : base(header)
    {
        if (header is object)
        {
            if (header.MessageType != HandshakeType2.EndOfEarlyData)
                throw new System.ArgumentException("header");
        }
    }

    public EndOfEarlyDataMessage() : this(null) { }

    public override string GetName()
    {
        EnsureNotDisposed();
        return "EndOfEarlyData";
    }
    protected override int GetBodyLength()
    {
        return 0;
    }
    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.EndOfEarlyData;
    }
    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }
}
