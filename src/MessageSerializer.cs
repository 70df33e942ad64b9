/// <summary>
/// Writes a TLS 1.3 handshake message (header and body) in its wire form.
/// </summary>
internal interface MessageSerializer
{
	ByteSegment<byte> Serialize(HandshakeMessage3 message);
}
