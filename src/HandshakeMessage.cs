/// <summary>
/// Notification about an accepted ClientHello: the matched server name, the client's ALPN
/// protocols and whether a new session (no PSK) is negotiated. The handler answers with the
/// certificates to authenticate with and the application protocol it selects.
/// </summary>
internal class HandshakeMessage
{
	public HandshakeMessage(string sniMatch, OneOrMany<string> negotiatedProtocol, bool isNewSession)
	{
		SniMatch = sniMatch;
		NegotiatedProtocol = negotiatedProtocol;
		IsNewSession = isNewSession;
		ServerName = ByteSegment<CertificateChain>.Empty;
		ApplicationProtocols = string.Empty;
	}

	/// <summary>
	/// The first server name the client asked for, or null.
	/// </summary>
	public string SniMatch { get; }

	/// <summary>
	/// The protocols of the client's ALPN extension.
	/// </summary>
	public OneOrMany<string> NegotiatedProtocol { get; }

	public bool IsNewSession { get; }

	/// <summary>
	/// Set by the handler: the certificate chains the server may authenticate with.
	/// </summary>
	public ByteSegment<CertificateChain> ServerName { get; set; }

	/// <summary>
	/// Set by the handler: the selected application protocol, or empty for none.
	/// </summary>
	public string ApplicationProtocols { get; set; }
}
