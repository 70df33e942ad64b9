using System;
using System.Threading.Tasks;

/// <summary>
/// A channel that first gives back data already received from the peer, then reads from the inner
/// channel. Writes, flush and dispose go to the inner channel.
/// </summary>
internal sealed class TlsChannelWrapper : IChannel, IObjectResolver
{
    private readonly IChannel _inner;
    private ArraySegment<byte> _received;

    public TlsChannelWrapper(IChannel inner, ByteSegment<byte> receivedData)
    {
        if (inner == null)
            throw new ArgumentNullException(nameof(inner));

        _inner = inner;
        _received = receivedData.GetSegment();
    }

    /// <summary>
    /// Whether part of the received data is still to be read.
    /// </summary>
    public bool HasBufferedData() => _received.Count != 0;

    public Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        if (!HasBufferedData())
            return _inner.ReadAsync(buffer);

        int count = Math.Min(buffer.Count, _received.Count);
        Buffer.BlockCopy(_received.Array, _received.Offset, buffer.Array, buffer.Offset, count);
        _received = _received.Slice(count);
        return Task.FromResult(count);
    }

    public Task<int> WriteAsync(ArraySegment<byte> buffer) => _inner.WriteAsync(buffer);

    public Task FlushAsync() => _inner.FlushAsync();

    public void Dispose() => _inner.Dispose();

    public ValueTask DisposeAsync() => _inner.DisposeAsync();

    public T As<T>() where T : class
    {
        if (_inner is IObjectResolver resolver)
        {
            T result = resolver.As<T>();
            if (result != null)
                return result;
        }

        return _inner as T;
    }
}
