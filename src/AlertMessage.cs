/// <summary>
/// A TLS 1.0-1.2 alert (RFC 5246 7.2): a level byte and a description byte.
/// </summary>
public class AlertMessage
{
	public AlertMessage(byte level, byte description)
	{
		Level = (AlertLevel)level;
		Description = (AlertDescription3)description;
	}

	public AlertMessage(AlertLevel level, AlertDescription3 description)
	{
		Level = level;
		Description = description;
	}

	public AlertLevel Level { get; private set; }

	public AlertDescription3 Description { get; private set; }

	public bool IsFatal => Level == AlertLevel.Fatal;

	/// <summary>
	/// The two bytes of the alert record.
	/// </summary>
	public byte[] ToArray() => new byte[] { (byte)Level, (byte)Description };

	public override string ToString() => GetDescriptionName(Description);

	/// <summary>
	/// Gives the RFC name of the description in words, such as "Bad record MAC"; unknown values
	/// give their number.
	/// </summary>
	public static string GetDescriptionName(AlertDescription3 description)
	{
		switch (description)
		{
			case AlertDescription3.CloseNotify: return "Close notify";
			case AlertDescription3.UnexpectedMessage: return "Unexpected message";
			case AlertDescription3.BadRecordMac: return "Bad record MAC";
			case AlertDescription3.DecryptionFailed: return "Decryption failed";
			case AlertDescription3.RecordOverflow: return "Record overflow";
			case AlertDescription3.DecompressionFailure: return "Decompression failure";
			case AlertDescription3.HandshakeFailure: return "Handshake failure";
			case AlertDescription3.NoCertificate: return "No certificate";
			case AlertDescription3.BadCertificate: return "Bad certificate";
			case AlertDescription3.UnsupportedCertificate: return "Unsupported certificate";
			case AlertDescription3.CertificateRevoked: return "Certificate revoked";
			case AlertDescription3.CertificateExpired: return "Certificate expired";
			case AlertDescription3.CertificateUnknown: return "Certificate unknown";
			case AlertDescription3.IllegalParameter: return "Illegal parameter";
			case AlertDescription3.UnknownCa: return "Unknown CA";
			case AlertDescription3.AccessDenied: return "Access denied";
			case AlertDescription3.DecodeError: return "Decode error";
			case AlertDescription3.DecryptError: return "Decrypt error";
			case AlertDescription3.ExportRestriction: return "Export restriction";
			case AlertDescription3.ProtocolVersion: return "Protocol version";
			case AlertDescription3.InsufficientSecurity: return "Insufficient security";
			case AlertDescription3.InternalError: return "Internal error";
			case AlertDescription3.InappropriateFallback: return "Inappropriate fallback";
			case AlertDescription3.UserCanceled: return "User canceled";
			case AlertDescription3.NoRenegotiation: return "No renegotiation";
			case AlertDescription3.UnsupportedExtension: return "Unsupported extension";
			case AlertDescription3.UnrecognizedName: return "Unrecognized name";
			case AlertDescription3.BadCertificateStatusResponse: return "Bad certificate status response";
			default: return "Alert " + ((int)description).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}

/// <summary>
/// Alert levels (RFC 5246 7.2).
/// </summary>
public enum AlertLevel : byte
{
	Warning = 1,
	Fatal = 2,
}

/// <summary>
/// TLS 1.0-1.2 alert descriptions (RFC 5246 7.2, RFC 6066 9, RFC 7507); the value is the wire value.
/// </summary>
public enum AlertDescription3 : byte
{
	CloseNotify = 0,
	UnexpectedMessage = 10,
	BadRecordMac = 20,
	DecryptionFailed = 21,
	RecordOverflow = 22,
	DecompressionFailure = 30,
	HandshakeFailure = 40,
	NoCertificate = 41,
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
	ExportRestriction = 60,
	ProtocolVersion = 70,
	InsufficientSecurity = 71,
	InternalError = 80,
	InappropriateFallback = 86,
	UserCanceled = 90,
	NoRenegotiation = 100,
	UnsupportedExtension = 110,
	UnrecognizedName = 112,
	BadCertificateStatusResponse = 113,
}
