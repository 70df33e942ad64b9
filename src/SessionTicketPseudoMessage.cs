/// <summary>
/// A single shared pseudo-message with an empty body, reachable only through Instance because the
/// constructor is private; it carries no data and acts as the SendNewSessionTicketPseudo marker
/// passed to the visitor's ProcessMessage.
/// </summary>
internal class SessionTicketPseudoMessage : HandshakeMessage3
{
    public static SessionTicketPseudoMessage Instance = new SessionTicketPseudoMessage();

    private SessionTicketPseudoMessage()
    {
    }

    public override bool IsPseudoMessage
    {
        get
        {
            EnsureNotDisposed();
			return true;
		}
	}

	public override string GetName()
	{
		EnsureNotDisposed();
		return "SendNewSessionTicketPseudoMessage";
	}

	protected override Tls13Result<NextState> Accept(Certificate2 visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType2 GetMessageType()
	{
		return HandshakeType2.SendNewSessionTicketPseudo;
	}
}
