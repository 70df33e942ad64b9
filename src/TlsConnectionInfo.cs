using Rebex.Net;

/// <summary>
/// What the TLS 1.3 handshake negotiated for one connection: the certificates, the cipher, the
/// session ticket and the application protocol; set by the handshake states.
/// </summary>
internal interface TlsConnectionInfo
{
	int SelectedIdentityIndex { get; set; }

	int? TicketAge { get; set; }

	/// <summary>
	/// The certificate chains of the connection: the client's first, the server's second.
	/// </summary>
	Optional<StorePair> ResumptionKey { get; set; }

	Optional<TlsCipher> Cipher { get; set; }

	SynchronizedList<SessionTicket> Identities { get; }

	/// <summary>
	/// The session ticket the connection was resumed with or received.
	/// </summary>
	SessionTicket Context { get; set; }

	/// <summary>
	/// Whether the handshake has completed.
	/// </summary>
	bool IsLocked { get; }

	/// <summary>
	/// The negotiated application protocol (ALPN).
	/// </summary>
	string IdentityLabel { get; set; }

	ByteSegment<byte> Ticket { get; set; }

	bool TryAcquire();

	bool TryRelease();
}
