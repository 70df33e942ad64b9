/// <summary>
/// A state of the TLS 1.3 handshake state machine. Each handshake message is dispatched to the
/// state through the overload for its type (see HandshakeConnectionState).
/// </summary>
internal interface Certificate2 : System.IDisposable
{
	StateId StateId { get; }

	EndPointRole EndPointRole { get; }

	/// <summary>
	/// The key schedule in use in this state, empty when the state has none.
	/// </summary>
	Optional<TrafficKeyStateBase> ActiveKeySchedule { get; }

	/// <summary>
	/// Each message type has its own overload, so every implementing state must answer every type,
	/// and a new type needs an overload here and in each state; the result carries the state to
	/// move to.
	/// </summary>
	Tls13Result<NextState> ProcessMessage(ClientStartHandshakeMessage message);

	Tls13Result<NextState> ProcessMessage(ServerHandshakeStartMessage message);

	Tls13Result<NextState> ProcessMessage(KeyUpdateMessage message);

	Tls13Result<NextState> ProcessMessage(CertificateRequestMessage2 message);

	Tls13Result<NextState> ProcessMessage(CertificateMessage2 message);

	Tls13Result<NextState> ProcessMessage(CertificateVerifyMessage2 message);

	Tls13Result<NextState> ProcessMessage(ServerHelloMessage2 message);

	Tls13Result<NextState> ProcessMessage(EncryptedExtensionsMessage message);

	Tls13Result<NextState> ProcessMessage(FinishedMessage2 message);

	Tls13Result<NextState> ProcessMessage(SessionTicketMessage message);

	Tls13Result<NextState> ProcessMessage(ClientHelloMessage2 message);

	Tls13Result<NextState> ProcessMessage(EndOfEarlyDataMessage message);

	Tls13Result<NextState> ProcessMessage(ClientDisconnectedMessage message);

	Tls13Result<NextState> ProcessMessage(ServerNegotiatedParams message);

	/// <summary>
	/// The entry, key-update and ticket pseudo-message types reach a state through the same
	/// dispatch as handshake messages.
	/// </summary>
	Tls13Result<NextState> ProcessMessage(EntryStatePseudoMessage message);

	Tls13Result<NextState> ProcessMessage(InitKeyUpdatePseudoMessage message);

	Tls13Result<NextState> ProcessMessage(SessionTicketPseudoMessage message);
}
