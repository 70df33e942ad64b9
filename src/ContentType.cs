/// <summary>
/// TLS record content type (RFC 8446, 5.1).
/// </summary>
internal enum ContentType : byte
{
	None = 0,
	ChangeCipherSpec = 20,
	Alert = 21,
	Handshake = 22,
	ApplicationData = 23,

	AlertMessage = Alert,
	HandshakeMessage = Handshake,
	ApplicationPayload = ApplicationData,
	ntt = Handshake,
	ntu = ApplicationData,
}
