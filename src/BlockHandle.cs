/// <summary>
/// A block rented from an array allocator: the usable segment and the array that backs it.
/// </summary>
internal readonly struct BlockHandle<T>
{
    public BlockHandle(ByteSegment<T> segment, T[] storage)
    {
        Segment = segment;
        Storage = storage;
    }

    public ByteSegment<T> Segment { get; }

    public T[] Storage { get; }

    public T[] Array => Storage;
}
