using System;
using System.Threading.Tasks;

/// <summary>
/// Receiving side of a TLS channel session. The reads that take only an option read into the
/// channel's own buffer.
/// </summary>
internal interface ChannelReceiver : IAsyncReader, IBufferedChannel, IDisposable, IAsyncDisposable
{
    Task<int> ReadAsync(ChannelOption option);

    Task<int> ReadAsync(ChannelOption option, TimeSpan timeout);
}
