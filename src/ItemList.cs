/// <summary>
/// Result of reading handshake messages from a buffer: the message read, or the header of a
/// message whose body has not fully arrived, and the bytes left after it.
/// </summary>
internal struct ItemList<T> where T : HandshakeMessage3
{
	public ItemList(Optional<T> message, ByteSegment<byte> remaining)
	{
		Message = message;
		Header = Optional<MessageHeader>.None;
		Remaining = remaining;
	}

	public ItemList(Optional<MessageHeader> pendingHeader, ByteSegment<byte> remaining)
	{
		Message = Optional<T>.None;
		Header = pendingHeader;
		Remaining = remaining;
	}

	public Optional<T> Message { get; }

	public Optional<MessageHeader> Header { get; }

	public ByteSegment<byte> Remaining { get; }
}
