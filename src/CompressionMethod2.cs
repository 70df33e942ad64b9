/// <summary>
/// TLS compression method (RFC 3749).
/// </summary>
internal enum CompressionMethod2 : byte
{
	None = 0,
	deflate = 1,
}
