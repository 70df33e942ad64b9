/// <summary>
/// The outcome of reading one handshake message from a buffer: the message when it was complete,
/// or else the header of a message whose body is still incomplete, and the bytes not consumed.
/// </summary>
internal readonly struct ItemList<T>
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

    /// <summary>
    /// The header read ahead of an incomplete message body.
    /// </summary>
    public Optional<MessageHeader> Header { get; }

    public Optional<MessageHeader> PendingHeader => Header;

    public ByteSegment<byte> Remaining { get; }

    public ByteSegment<byte> Remainder => Remaining;
}
