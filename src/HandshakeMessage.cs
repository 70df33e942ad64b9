/// <summary>
/// Notification about an accepted ClientHello: the matched server name, the client's ALPN
/// protocols and whether a new session (no PSK) is negotiated.
/// </summary>
internal class HandshakeMessage
{
	public HandshakeMessage(string sniMatch, OneOrMany<string> negotiatedProtocol, bool isNewSession)
	{
		SniMatch = sniMatch;
		NegotiatedProtocol = negotiatedProtocol;
		IsNewSession = isNewSession;
	}

	public string SniMatch { get; }

	public OneOrMany<string> NegotiatedProtocol { get; }

	public bool IsNewSession { get; }
}
