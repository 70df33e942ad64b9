/// <summary>
/// A single negotiated protocol version. The values are the wire values (major byte, minor byte),
/// so the versions compare in age order.
/// </summary>
public enum TlsProtocolVersion
{
	None = 0,
	Ssl30 = 0x0300,
	Tls10 = 0x0301,
	Tls11 = 0x0302,
	Tls12 = 0x0303,
	Tls13 = 0x0304,
	/// <summary>The version a socket tries first; the peer may ask for an older one.</summary>
	Preferred = Tls13,
}
