/// <summary>
/// Pseudo message with an empty body that reports IsPseudoMessage as true and, when dispatched, is
/// handed to the connection state's matching ProcessMessage overload.
/// </summary>
internal class InitKeyUpdatePseudoMessage : HandshakeMessage3
{
    public override bool IsPseudoMessage { get { EnsureNotDisposed(); return true; } }

    public override string GetName()
    {
        EnsureNotDisposed();
        return "InitKeyUpdatePseudoMessage";
    }

    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }

    protected override int GetBodyLength()
    {
        return 0;
    }

    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.InitKeyUpdatePseudo;
    }
}
