/*
 * Gives each TLS alert description the one-byte code it carries on the wire; the byte base type
 * lets a member be cast straight to that octet.
 */
namespace Rebex.Net.Tls13.AlertProtocol
{
	/// <summary>
	/// TLS alert description (RFC 8446, 6).
	/// </summary>
	internal enum AlertDescription : byte
	{
		CloseNotify = 0,
		UnexpectedMessage = 10,
		BadRecordMac = 20,
		RecordOverflow = 22,
		HandshakeFailure = 40,
		BadCertificate = 42,
		UnsupportedCertificate = 43,
		CertificateRevoked = 44,
		CertificateExpired = 45,
		CertificateUnknown = 46,
		IllegalParameter = 47,
		UnknownCa = 48,
		AccessDenied = 49,
		DecodeError = 50,
		DecryptError = 51,
		ProtocolVersion = 70,
		InsufficientSecurity = 71,
		InternalError = 80,
		InappropriateFallback = 86,
		UserCanceled = 90,
		MissingExtension = 109,
		UnsupportedExtension = 110,
		UnrecognizedName = 112,
		BadCertificateStatusResponse = 113,
		UnknownPskIdentity = 115,
		CertificateRequired = 116,
		NoApplicationProtocol = 120,

		/// <summary>
		/// Second name for code 10; it equals UnexpectedMessage in every comparison and cast, so
		/// either name yields the same byte.
		/// </summary>
		Unexpected_Message = UnexpectedMessage,
	}
}
