using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Guards the operations of one channel: at most one receive and one send at a time, no send after
/// the sending side was shut down, nothing after close. Shutdown and close each run once; later
/// callers get the task of the first run.
/// </summary>
internal sealed class OperationGate<T>
{
    private static int s_instanceCounter;

    private readonly int _instanceId;
    private readonly object _sync = new object();
    private int _receiving;
    private int _sending;
    private volatile bool _shutdown;
    private volatile bool _closed;
    private Task _shutdownTask;
    private Task _closeTask;

    public OperationGate()
    {
        _instanceId = Interlocked.Increment(ref s_instanceCounter);
    }

    public bool IsShutdown => _shutdown;

    public bool IsClosed => _closed;

    public void CheckNotDisposed()
    {
        if (_closed)
            throw new ObjectDisposedException(typeof(T).Name);
    }

    public void CheckCanSend()
    {
        if (_shutdown)
            throw new InvalidOperationException(ChannelMessages.OperationAfterShutdownMessage);
    }

    public void BeginReceive()
    {
        if (Interlocked.Exchange(ref _receiving, 1) != 0)
            throw new InvalidOperationException(ChannelMessages.ReadInProgressMessage);
    }

    public void EndReceive() => Interlocked.Exchange(ref _receiving, 0);

    public void BeginSend()
    {
        if (Interlocked.Exchange(ref _sending, 1) != 0)
            throw new InvalidOperationException(ChannelMessages.WriteInProgressMessage);
    }

    public void EndSend() => Interlocked.Exchange(ref _sending, 0);

    /// <summary>
    /// Marks the sending side shut down and runs shutdown the first time only.
    /// </summary>
    public Task ShutdownAsync(Func<Task> shutdown)
    {
        lock (_sync)
        {
            if (_shutdownTask == null)
            {
                _shutdown = true;
                _shutdownTask = Run(shutdown);
            }
            return _shutdownTask;
        }
    }

    /// <summary>
    /// Marks the channel closed and runs close the first time only.
    /// </summary>
    public Task CloseAsync(Func<Task> close)
    {
        lock (_sync)
        {
            if (_closeTask == null)
            {
                _shutdown = true;
                _closed = true;
                _closeTask = Run(close);
            }
            return _closeTask;
        }
    }

    public override string ToString() => string.Format(ChannelMessages.ChannelNameFormat, typeof(T).Name) + _instanceId;

    private static Task Run(Func<Task> action)
    {
        try
        {
            return action() ?? Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }
}
