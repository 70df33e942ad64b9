/// <summary>
/// Represents the Finished handshake message, whose body is only the verify data. A supplied header
/// must carry the Finished type, and the verify data must be non-empty. A null header is built by
/// the base class with a body length equal to the verify data length, and ToString serializes the
/// message through HandshakeMessageWriter.
/// </summary>
internal class FinishedMessage2 : HandshakeMessage3
{
    public const string FinishedLabel = "Finished";

    [SensitiveData]
    private ByteSegment<byte> verifyData;

    public FinishedMessage2(MessageHeader header, ByteSegment<byte> verifyData)
      : base(header)
    {
        if (header is object)
        {
            if (header.MessageType != HandshakeType2.Finished)
                throw new System.ArgumentException("header");
        }
        if (verifyData.IsEmpty)
            throw new System.ArgumentException("verifyData");

        this.verifyData = verifyData;
    }

    public FinishedMessage2(ByteSegment<byte> verifyData)
        : this(null, verifyData)
    { }

    public ByteSegment<byte> VerifyData { get { EnsureNotDisposed(); return verifyData; } }

    public override string GetName()
    {
        EnsureNotDisposed();
        return FinishedLabel;
    }

    public override string ToString()
    {
        EnsureNotDisposed();
        return HandshakeMessageWriter.SerializeFinished(this, new CodeWriter()).ToString();
    }

    protected override int GetBodyLength()
    {
        // Example: 32 bytes of verify data give a body length of 32.
        return VerifyData.Length;
    }
    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.Finished;
    }
    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }
}
