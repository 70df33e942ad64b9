/// <summary>
/// TLS 1.3 handshake message types (RFC 8446, 4) and the engine's own pseudo messages
/// (111 to 118), which never go on the wire.
/// </summary>
internal enum HandshakeType2 : byte
{
	HelloRequest = 0,
	ClientHello = 1,
	ServerHello = 2,
	NewSessionTicket = 4,
	EndOfEarlyData = 5,
	EncryptedExtensions = 8,
	Certificate = 11,
	CertificateRequest = 13,
	CertificateVerify = 15,
	Finished = 20,
	KeyUpdate = 24,
	MessageHash = 254,

	PseudoClientStartHandshake = 111,
	ServerHandshakeStartPseudo = 112,
	ServerNegotiatedParamsPseudo = 113,
	SendNewSessionTicketPseudo = 114,
	InitKeyUpdatePseudo = 115,
	EntryNewStatePseudo = 116,
	PseudoEmpty = 117,
	PseudoClientDisconnect = 118,
	Alert = 119,
	Undefined = 255,

	aup = ClientHello,
	ClientStartHandshake = PseudoClientStartHandshake,
	ServerHandshakeStart = ServerHandshakeStartPseudo,
	NegotiatedParams = ServerNegotiatedParamsPseudo,
	EmptyPseudo = PseudoEmpty,
	ClientDisconnected = PseudoClientDisconnect,
}
