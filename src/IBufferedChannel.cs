/// <summary>
/// Marks a channel that moves bytes through buffers handed in by the caller (the common base of
/// IAsyncReader and IAsyncReadWriter).
/// </summary>
internal interface IBufferedChannel
{
}
