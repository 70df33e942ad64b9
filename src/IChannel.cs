using System;
using System.Threading.Tasks;

/// <summary>
/// A bidirectional asynchronous byte channel: ReadAsync gives 0 at the end of the stream, FlushAsync
/// shuts down the sending side, DisposeAsync closes the channel.
/// </summary>
internal interface IChannel : IAsyncReadWriter, IAsyncReader, IBufferedChannel, IDisposable, IAsyncDisposable
{
}
