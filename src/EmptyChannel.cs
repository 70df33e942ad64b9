using System;
using System.Threading.Tasks;

/// <summary>
/// A channel that is already at its end: reads give 0, writes are refused, flush and dispose do
/// nothing. TlsSocket hands it out when the socket is closed before its channel was made.
/// </summary>
internal sealed class EmptyChannel : IChannel
{
    public static readonly EmptyChannel Instance = new EmptyChannel();

    private EmptyChannel()
    {
    }

    public Task<int> ReadAsync(ArraySegment<byte> buffer) => Task.FromResult(0);

    public Task<int> WriteAsync(ArraySegment<byte> buffer) => Task.FromException<int>(new ObjectDisposedException(nameof(EmptyChannel)));

    public Task FlushAsync() => Task.CompletedTask;

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync() => default;
}
