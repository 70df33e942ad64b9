using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// When a ChannelFactoryArgs makes its inner channel.
/// </summary>
internal enum ChannelFactoryKind
{
    /// <summary>At the first use of the channel.</summary>
    Lazy = 0,
    /// <summary>At once, in the constructor.</summary>
    Eager = 1,
}

/// <summary>
/// A channel made by a factory and then used through this wrapper. Disposing a channel that was
/// never made runs the factory first, so the factory can release what it was to wrap (TlsSocket's
/// factory closes its transport when it first runs during close).
/// </summary>
internal sealed class ChannelFactoryArgs : IChannel, IObjectResolver
{
    private readonly Lazy<IChannel> _channel;

    public ChannelFactoryArgs(Func<IChannel> factory, ChannelFactoryKind kind)
    {
        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        _channel = new Lazy<IChannel>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
        if (kind == ChannelFactoryKind.Eager)
            _ = _channel.Value;
    }

    public IChannel Channel => _channel.Value;

    public Task<int> ReadAsync(ArraySegment<byte> buffer) => Channel.ReadAsync(buffer);

    public Task<int> WriteAsync(ArraySegment<byte> buffer) => Channel.WriteAsync(buffer);

    public Task FlushAsync() => _channel.IsValueCreated ? Channel.FlushAsync() : Task.CompletedTask;

    public void Dispose() => _channel.Value.Dispose();

    public ValueTask DisposeAsync() => _channel.Value.DisposeAsync();

    public T As<T>() where T : class
    {
        IChannel channel = Channel;
        if (channel is IObjectResolver resolver)
        {
            T result = resolver.As<T>();
            if (result != null)
                return result;
        }

        return channel as T;
    }
}
