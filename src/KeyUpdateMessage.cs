/// <summary>
/// Represents the KeyUpdate handshake message, whose one-byte body holds the update request. A
/// supplied header must carry the KeyUpdate type, and TlsHelpers.CheckKeyUpdateRequest checks the
/// request before it is stored. A null header is built by the base class with a body length of 1.
/// </summary>
internal class KeyUpdateMessage : HandshakeMessage3
{
    public const string KeyUpdateLabel = "KeyUpdate";

    private readonly KeyUpdateRequest updateRequest;
    public KeyUpdateMessage(MessageHeader header, KeyUpdateRequest updateRequest)
        : base(header)
    {
        if (header is object)
        {
            if (header.MessageType != HandshakeType2.KeyUpdate)
                throw new System.ArgumentException("header");
        }
        TlsHelpers.CheckKeyUpdateRequest(updateRequest);

        this.updateRequest = updateRequest;
    }

    public KeyUpdateMessage(KeyUpdateRequest updateRequest)
        : this(null, updateRequest)
    { }

    public KeyUpdateRequest UpdateRequest { get { EnsureNotDisposed(); return updateRequest; } }

    public override string GetName()
    {
        EnsureNotDisposed();
        return KeyUpdateLabel;
    }

    public override string ToString()
    {
        EnsureNotDisposed();
        return HandshakeMessageWriter.SerializeKeyUpdate(this, new CodeWriter()).ToString();
    }

    protected override int GetBodyLength()
    {
        // Fixed at one byte whatever the request value is.
        return 1;
    }

    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.KeyUpdate;
    }

    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }
}
