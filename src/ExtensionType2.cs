/// <summary>
/// Classic TLS hello extension types (RFC 4492, RFC 5246, RFC 5746); the value is the wire value.
/// </summary>
public enum ExtensionType2 : ushort
{
	EcPointFormats = 11,
	SignatureAlgorithms = 13,
	RenegotiationInfo = 0xFF01,
}
