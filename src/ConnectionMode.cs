/// <summary>
/// Server name type of the server_name extension (RFC 6066, 3).
/// </summary>
internal enum ConnectionMode : byte
{
	// host_name
	Default = 0,
}
