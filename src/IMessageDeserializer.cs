using Rebex.Net.Tls13;

/// <summary>
/// Reads TLS 1.3 handshake messages from their wire form.
/// </summary>
internal interface IMessageDeserializer
{
	/// <summary>
	/// Reads the handshake messages at the start of the data, header included.
	/// </summary>
	ItemList<HandshakeMessage3> Deserialize(ByteSegment<byte> data);

	/// <summary>
	/// Reads the rest of a message whose header came earlier.
	/// </summary>
	ItemList<HandshakeMessage3> DeserializeWithHeader(ByteSegment<byte> data, MessageHeader header);

	/// <summary>
	/// Reads the body of a message with the given header.
	/// </summary>
	HandshakeMessage3 DeserializeExtension(IBinaryReader rawData, MessageHeader header);
}
