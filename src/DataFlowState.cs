using System;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net.Tls13;

/// <summary>
/// Life of a TLS dataflow channel: made, ready (SetReady), shutting down (TryBeginShutdown: our
/// close-notify goes out once), closed (SignalClosed) or failed (Invalidate). ShutdownTask completes
/// when the close-notify was flushed or the channel closed. The read side closes when the peer's
/// close-notify arrives or the channel closes.
/// </summary>
internal class DataFlowState
{
    private readonly object sync = new object();
    private bool isReady;
    private bool isStopped;
    private bool isClosed;
    private bool isInvalid;
    private bool isReadClosed;
    private int shutdownStarted;
    private int disposeStarted;
    private TaskCompletionSource<bool> shutdown;
    private CompletionSource<int> closeNotifyCompletion;
    private HandshakeProgress handshake;
    private DataRequest pendingRequest;

    public DataFlowState()
    {
        Reset();
    }

    /// <summary>
    /// Whether the handshake of this channel has finished or failed.
    /// </summary>
    public HandshakeProgress Handshake => handshake;

    public Optional<Exception> Failure { get; set; }

    /// <summary>
    /// Set once anything went through the channel.
    /// </summary>
    public bool HasSent { get; set; }

    public bool IsOpen
    {
        get
        {
            lock (sync)
                return isReady && !isStopped && !isClosed && !isInvalid;
        }
    }

    public bool IsShuttingDown => Volatile.Read(ref shutdownStarted) != 0 && !shutdown.Task.IsCompleted;

    public Task ShutdownTask => shutdown.Task;

    /// <summary>
    /// Completed by the close-notify exchange run at shutdown.
    /// </summary>
    public CompletionSource<int> CloseNotifyCompletion => closeNotifyCompletion;

    /// <summary>
    /// The request waiting for data, if any.
    /// </summary>
    public DataRequest PendingRequest => pendingRequest;

    /// <summary>
    /// True for the first caller only; that caller runs the shutdown.
    /// </summary>
    public bool TryBeginShutdown() => Interlocked.Exchange(ref shutdownStarted, 1) == 0;

    /// <summary>
    /// True for the first caller only; that caller releases the channel's resources.
    /// </summary>
    public bool TryBeginDispose() => Interlocked.Exchange(ref disposeStarted, 1) == 0;

    public void SetReady()
    {
        lock (sync)
            isReady = true;
    }

    /// <summary>
    /// Nothing more is written or read after this.
    /// </summary>
    public void StopCommunication()
    {
        lock (sync)
            isStopped = true;
    }

    public void SetPendingRequest(DataRequest request)
    {
        lock (sync)
            pendingRequest = request;
    }

    /// <summary>
    /// The peer's close-notify arrived: nothing more will be read.
    /// </summary>
    public void MarkCloseNotifySent()
    {
        lock (sync)
            isReadClosed = true;
    }

    /// <summary>
    /// Our close-notify was flushed.
    /// </summary>
    public void CompleteFlush() => shutdown.TrySetResult(true);

    public void CompleteShutdown() => shutdown.TrySetResult(true);

    /// <summary>
    /// The channel failed; it is neither readable nor writable any more.
    /// </summary>
    public void Invalidate()
    {
        lock (sync)
        {
            isInvalid = true;
            isReadClosed = true;
        }
    }

    public void SignalClosed()
    {
        lock (sync)
        {
            isClosed = true;
            isReadClosed = true;
        }

        shutdown.TrySetResult(true);
        closeNotifyCompletion.TrySetResult(-1);
    }

    /// <summary>
    /// Back to a fresh, not yet ready state.
    /// </summary>
    public void Reset()
    {
        lock (sync)
        {
            isReady = false;
            isStopped = false;
            isClosed = false;
            isInvalid = false;
            isReadClosed = false;
            shutdownStarted = 0;
            disposeStarted = 0;
            shutdown = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            closeNotifyCompletion = new CompletionSource<int>();
            handshake = new HandshakeProgress();
            pendingRequest = null;
            Failure = Optional<Exception>.None;
            HasSent = false;
        }
    }

    public void AssertNotDisposed<T>(string message)
    {
        if (isClosed)
            throw new ObjectDisposedException(typeof(T).Name, message);
    }

    public void ThrowIfDisposed(Func<Exception, Exception> wrapper)
    {
        if (isClosed || isStopped)
            throw wrapper(new ObjectDisposedException(nameof(TlsDataFlowChannelBase)));
    }

    public void ThrowIfReadClosed(Func<Exception, Exception> wrapper)
    {
        if (isReadClosed)
            throw wrapper(new Tls13ReceiveChannelClosedException());
    }

    /// <summary>
    /// Handshake outcome as the dataflow channel tracks it.
    /// </summary>
    internal sealed class HandshakeProgress
    {
        private int state; // 0 running, 1 complete, 2 failed

        public bool IsComplete => Volatile.Read(ref state) == 1;

        public bool IsFailed => Volatile.Read(ref state) == 2;

        public void Complete() => Interlocked.CompareExchange(ref state, 1, 0);

        public void Fail() => Interlocked.CompareExchange(ref state, 2, 0);
    }
}
