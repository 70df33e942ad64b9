/// <summary>
/// TLS protocol version as written on the wire (major byte, minor byte).
/// </summary>
internal enum ProtocolVersion3 : ushort
{
	None = 0,
	Ssl30 = 0x0300,
	Tls10 = 0x0301,
	Tls11 = 0x0302,
	Tls12 = 0x0303,
	Tls13 = 0x0304,
	Unknown = 0xFFFF,

	TLS10 = Tls10,
	TLS11 = Tls11,
	TLS12 = Tls12,
	TLS13 = Tls13,
	// legacy_record_version of protected TLS 1.3 records
	mam = Tls12,
}
