/// <summary>
/// Identifies a state of the TLS 1.3 handshake state machine (RFC 8446, appendix A). StateFactory
/// builds the state registered under each id; the other names are aliases used by the states.
/// </summary>
internal enum StateId
{
	None = 0,
	Initial,

	// client (RFC 8446, A.1)
	sai,	// START
	saj,	// WAIT_SH
	sak,	// WAIT_EE
	sal,	// WAIT_FINISHED
	sam,	// WAIT_CERT_CR
	san,	// WAIT_CERT
	sao,	// WAIT_CV
	sap,	// CONNECTED
	saq,	// closed
	// server (RFC 8446, A.2)
	sar,	// START
	sas,	// RECVD_CH
	sat,	// NEGOTIATED
	sau,	// WAIT_EOED
	sav,	// WAIT_FLIGHT2
	saw,	// WAIT_FINISHED
	sax,	// WAIT_CERT
	say,	// WAIT_CV
	saz,	// CONNECTED
	sba,	// client after the handshake

	Closing,
	ClientFailed,
	ServerFailed,

	Start = sai,
	WaitServerHello = saj,
	WaitForServerHello = saj,
	ClientHelloSent = saj,
	WaitForEncryptedExtensions = sak,
	ClientWaitForFinished = sal,
	WaitCertificateRequest = sam,
	WaitCertificateOrCertificateRequest = sam,
	WaitCertificate = san,
	ClientWaitForCertificateVerify = sao,
	ClientConnected = sap,
	Closed = saq,
	Failed = saq,
	AlertPending = saq,

	ServerStart = sar,
	ReceivedClientHello = sas,
	ServerReceivedClientHello = sas,
	ServerNegotiated = sat,
	WaitEndOfEarlyData = sau,
	WaitFlight2 = sav,
	WaitClientFinished = sav,
	ServerHelloSent = sav,
	WaitFinished = saw,
	CLIENT_WAIT_FOR_FINISHED = saw,
	WaitClientCertificate = sax,
	WaitCertificateVerify = say,
	ServerPostHandshake = saz,
	ServerConnected = saz,
	CONNECTED = saz,
	ClientPostHandshake = sba,
}
