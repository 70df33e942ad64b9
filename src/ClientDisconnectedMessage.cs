/// <summary>
/// Pseudo zpráva v roli klienta nastavující stav na odpojen.
/// </summary>
internal class ClientDisconnectedMessage : HandshakeMessage3
{
    /// <inheritdoc />
    public override bool IsPseudoMessage
    {
        get
        {
            EnsureNotDisposed();
            return true;
        }
    }

    /// <inheritdoc />
    public override string GetName()
    {
        EnsureNotDisposed();
        return "ClientDisconnected";
    }

    /// <inheritdoc />
    protected override Tls13Result<NextState> Accept(Certificate2 visitor) => visitor.ProcessMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override HandshakeType2 GetMessageType() => HandshakeType2.ClientDisconnected;

    public ClientDisconnectedMessage()
    {
    }
}
