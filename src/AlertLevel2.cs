/// <summary>
/// TLS alert level (RFC 8446, 6).
/// </summary>
internal enum AlertLevel2 : byte
{
	Warning = 1,
	Fatal = 2,
}

/// <summary>
/// Origin of an alert: this endpoint or the peer.
/// </summary>
internal enum EndpointRole
{
	Local = 0,
	Remote = 1,
}
