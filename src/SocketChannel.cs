/*
 * Wraps a connected Socket as a channel with task-based, awaiter-based and blocking reads and
 * writes. Each direction owns one reusable SocketAsyncEventArgs. A BeginAsync overload stores the
 * buffer and a completion target (a TaskCompletionSource or the direction's ResultAwaiter) in it
 * and starts the socket call. The static IoCompleted handler then resolves that target with the
 * byte count, a SocketException or cancellation, whether the call finished synchronously or later.
 * Flush half-closes the send side through the gate. Disposal runs that shutdown, then a close
 * through the gate that disposes the socket and event args, nulls them and cancels pending
 * targets.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Rebex.Utils.Functional;

/// <summary>
/// A pipe on a socket. The asynchronous send and receive operations are separated and can be done concurrently
/// from separate threads.
/// </summary>
/// <exclude/>
internal class SocketChannel:
    AeadCipher, IChannel, IAsyncReadWriter, IBufferedChannel, IDisposable, IAsyncDisposable, IAsyncReader, IEntryProvider, IConnectionStream
{
    /// <summary>
    /// Cached delegates let one BeginAsync body start either direction; the socket call returns
    /// true when the operation is pending and false when it already finished synchronously.
    /// </summary>
    private static readonly Func<Socket, SocketAsyncEventArgs, bool> __socketReceiveAsync =
        (socket, eventArgs) => socket.ReceiveAsync(eventArgs);

    private static readonly Func<Socket, SocketAsyncEventArgs, bool> __socketSendAsync =
        (socket, eventArgs) => socket.SendAsync(eventArgs);

    private readonly OperationGate<SocketChannel> _gate;

    private bool _disposed;
    private Socket _socket;

    /// <summary>
    /// One event args object per direction lets a receive and a send be in flight together; each is
    /// reused for every operation in its direction and becomes null after disposal.
    /// </summary>
    private SocketAsyncEventArgs _receiveEventArgs;
    private SocketAsyncEventArgs _sendEventArgs;

    /// <summary>
    /// The task source last handed out per direction is kept so CancelPendingOperations can cancel
    /// it; each new ReadAsync or WriteAsync overwrites it, so only the latest one is reachable.
    /// </summary>
    private TaskCompletionSource<int> _receiveTcs;
    private TaskCompletionSource<int> _sendTcs;

    /// <summary>
    /// The same awaiter instance serves every BeginReceive or BeginSend in its direction; it is
    /// reset before each operation.
    /// </summary>
    private readonly ResultAwaiter<int> _receiveQueue;
    private readonly ResultAwaiter<int> _sendQueue;


    /// <summary>
    /// Initializes a new instance of the <see cref="SocketChannel"/> class. The asynchronous send and receive operations are separated and can be done concurrently
    /// from separate threads.
    /// </summary>
    /// <exclude/>
    public SocketChannel(Socket socket)
    {
        if (socket == null)
            throw new ArgumentNullException(nameof(socket));

        _socket = socket;

        _gate = new OperationGate<SocketChannel>();

        // Both event args are created once with IoCompleted attached, so completion handling needs
        // no per-call allocation beyond the target.
        _receiveEventArgs = CreateEventArgs();
        _sendEventArgs = CreateEventArgs();

        _disposed = false;
        _receiveTcs = null;
        _sendTcs = null;

        _receiveQueue = new ResultAwaiter<int>();
        _sendQueue = new ResultAwaiter<int>();
    }

    /// <summary>
    /// Called when receive is requested.
    /// </summary>
    /// <exclude/>
    public virtual Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        _gate.CheckNotDisposed();

        // Each read gets a fresh task source, which BeginAsync stores in the event args' UserToken
        // for IoCompleted to resolve.
        var tcs = new TaskCompletionSource<int>();
        _receiveTcs = tcs;
        BeginAsync(tcs, buffer, __socketReceiveAsync, _receiveEventArgs);

        return tcs.Task;
    }

    /// <summary>
    /// Called when send is requested.
    /// </summary>
    /// <exclude/>
    public virtual Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        _gate.CheckNotDisposed();
        // Writes also consult CheckCanSend on the gate, which reads do not.
        _gate.CheckCanSend();

        var tcs = new TaskCompletionSource<int>();
        _sendTcs = tcs;
        BeginAsync(_sendTcs, buffer, __socketSendAsync, _sendEventArgs);

        return tcs.Task;
    }

    /// <summary>
    /// Called when shutdown is requested.
    /// </summary>
    /// <exclude/>
    public virtual Task FlushAsync()
    {
        _gate.CheckNotDisposed();
        // Nothing is buffered here, so flushing means shutting down the send direction, which
        // signals end of stream to the peer while receives can continue.
        return ShutdownInternalSafeAsync();
    }

    /// <summary>
    /// Disposes the pipe and underlying socket and ensures that
    /// the operation appropriately closes the socket.
    /// </summary>
    /// <exclude/>
    public void Dispose() => DisposeAsync().AsTask().Wait();

    /// <summary>
    /// Disposes the pipe object, intended for use by language constructs that support asynchronous disposal.
    /// </summary>
    /// <exclude/>
    public ValueTask DisposeAsync() => DisposeInternalAsync();

    /// <summary>
    /// Called when disposing resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Dispose(false) does nothing; only the explicit path releases the socket and event args.
        if (!disposing)
            return;

        // Release unmanaged objects.
        FuncUtils.Invoke(DisposeSocketResource);

        // Release managed objects.
        FuncUtils.Invoke(DisposeReceiveEventArgs);
        // The socket is closed before the event args are disposed, and pending targets are
        // cancelled last; TrySetCanceled leaves any target that completion already resolved
        // unchanged.
        FuncUtils.Invoke(DisposeSendEventArgs);

        CancelPendingOperations();
    }

    /// <summary>
    /// Shutting down a socket that was already closed or reset completes normally, so a repeated
    /// flush or a dispose after a reset does not fail; any other socket error propagates.
    /// </summary>
    protected virtual Task ShutdownSend()
    {
        try
        {
            // https://docs.microsoft.com/en-us/dotnet/framework/network-programming/how-to-use-shut-down-in-async-programming-scenarios
            _socket.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException se)
        {
            var error = (SocketError)NetResolver.GetErrorCode(se);
            switch (error)
            {
                case SocketError.NotSocket:
                case SocketError.ConnectionAborted:
                case SocketError.ConnectionReset:
                    // the socket was already closed
                    break;

                default:
                    throw;
            }
        }
        return CompletedTasks.Completed;
    }

    /// <summary>
    /// UserToken starts empty and is filled with the completion target for each operation, then
    /// cleared again on completion.
    /// </summary>
    private SocketAsyncEventArgs CreateEventArgs()
    {
        var eventArgs = new SocketAsyncEventArgs()
        {
            UserToken = null
        };

        eventArgs.Completed += IoCompleted;

        return eventArgs;
    }

    /// <summary>
    /// A null socket or event args means disposal already ran, so the task is cancelled instead of
    /// started. ObjectDisposedException also cancels, and any other exception faults the task. When
    /// none of these happen, only IoCompleted resolves the task.
    /// </summary>
    private void BeginAsync(
        TaskCompletionSource<int> tcs,
        ArraySegment<byte> buffer,
        Func<Socket, SocketAsyncEventArgs, bool> startAsyncFunc,
        SocketAsyncEventArgs eventArgs)
    {
        bool abort = false;
        Exception ex = null;

        try
        {
            var socket = _socket;
            if (socket == null ||
                eventArgs == null)
            {
                // the socket was disposed and this receive should not proceed
                abort = true;
                // Returning inside try still runs the finally block, which performs the
                // cancellation.
                return;
            }

            // setup eventArgs
            eventArgs.SetBuffer(buffer.Array, buffer.Offset, buffer.Count);
            eventArgs.UserToken = tcs;

            // start the operation (and retain the socket)
            if (!startAsyncFunc.Invoke(socket, eventArgs))
                IoCompleted(eventArgs, eventArgs); // the operation took place in sync - we'll handle is manually
        }
        catch (ObjectDisposedException)
        {
            // the socket was disposed and this receive should not proceed
            abort = true;
        }
        catch (Exception caught)
        {
            // unless a different exception occurred
            ex = caught;
        }
        finally
        {
            try
            {
                if (abort)
                {
                    tcs.TrySetCanceled();
                }
                else if (ex != null)
                {
                    tcs.TrySetException(ex);
                }
            }
            catch (Exception otherEx)
            {
                tcs.TrySetException(otherEx); // always fails if previously canceled or had exception
            }
        }
    }

    /// <summary>
    /// Mirrors the task-source overload, but the target is the reusable ResultAwaiter: TryCancel
    /// stands in for TrySetCanceled.
    /// </summary>
    private void BeginAsync(
        ResultAwaiter<int> queue,
        ArraySegment<byte> buffer,
        Func<Socket, SocketAsyncEventArgs, bool> startAsyncFunc,
        SocketAsyncEventArgs eventArgs)
    {
        bool abort = false;
        Exception ex = null;

        try
        {
            var socket = _socket;
            if (socket == null ||
                eventArgs == null)
            {
                // the socket was disposed and this receive should not proceed
                abort = true;
                return;
            }

            // setup eventArgs
            eventArgs.SetBuffer(buffer.Array, buffer.Offset, buffer.Count);
            eventArgs.UserToken = queue;

            // start the operation (and retain the socket)
            if (!startAsyncFunc.Invoke(socket, eventArgs))
                IoCompleted(eventArgs, eventArgs); // the operation took place in sync - we'll handle is manually
        }
        catch (ObjectDisposedException)
        {
            // the socket was disposed and this receive should not proceed
            abort = true;
        }
        catch (Exception caught)
        {
            // unless a different exception occurred
            ex = caught;
        }
        finally
        {
            try
            {
                if (abort)
                {
                    queue.TryCancel();
                }
                else if (ex != null)
                {
                    queue.TrySetException(ex);
                }
            }
            catch (Exception otherEx)
            {
                queue.TrySetException(otherEx); // always fails if previously canceled or had exception
            }
        }
    }

    /// <summary>
    /// Static handler shared by both directions; it dispatches on the type stored in UserToken,
    /// treating anything that is not a task source as the awaiter.
    /// </summary>
    private static void IoCompleted(object sender, SocketAsyncEventArgs eventArgs)
    {
        if (eventArgs.UserToken is TaskCompletionSource<int> tcs)
        {
            CompleteOperation(tcs, eventArgs);
        }
        else
        {
            // queue
            CompleteOperation(eventArgs.UserToken as ResultAwaiter<int>, eventArgs);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CompleteOperation(TaskCompletionSource<int> tcs, SocketAsyncEventArgs eventArgs)
    {
        // For example, SocketError.Success with 512 bytes moved resolves the target with 512,
        // while ConnectionReset faults it with a SocketException carrying that error code; a
        // zero-byte receive is passed on as result 0.
        Exception ex = null;
        int? bytesTransferred = null;

        bool abort = false;

        try
        {
            if (eventArgs.SocketError != SocketError.Success)
                ex = new SocketException((int)eventArgs.SocketError);
            else
                bytesTransferred = eventArgs.BytesTransferred;
        }
        catch (ObjectDisposedException)
        {
            // eventArgs.SocketError may throw, if _socket is disposed
            abort = true;
        }
        catch (Exception caught)
        {
            // unless a different exception occurred
            ex = caught;
        }
        finally
        {
            try
            {
                // Clearing the token first drops the event args' reference to the finished target
                // before that target is resolved.
                eventArgs.UserToken = null;

                if (abort)
                {
                    tcs.TrySetCanceled();
                }
                else if (ex != null)
                {
                    tcs.TrySetException(ex);
                }
                else
                {
                    // Reaching this branch means neither abort nor ex was set, so the try block
                    // assigned bytesTransferred.
                    tcs.TrySetResult(bytesTransferred.Value);
                }
            }
            catch (ObjectDisposedException objectDisp)
            {
                tcs.TrySetException(objectDisp);
            }
            catch (Exception exception)
            {
                tcs.TrySetException(exception);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CompleteOperation(ResultAwaiter<int> queue, SocketAsyncEventArgs eventArgs)
    {
        Exception ex = null;
        int? bytesTransferred = null;

        bool abort = false;

        try
        {
            if (eventArgs.SocketError != SocketError.Success)
                ex = new SocketException((int)eventArgs.SocketError);
            else
                bytesTransferred = eventArgs.BytesTransferred;
        }
        catch (ObjectDisposedException)
        {
            // eventArgs.SocketError may throw, if _socket is disposed
            abort = true;
        }
        catch (Exception caught)
        {
            // unless a different exception occurred
            ex = caught;
        }
        finally
        {
            try
            {
                eventArgs.UserToken = null;

                if (abort)
                {
                    queue.TryCancel();
                }
                else if (ex != null)
                {
                    queue.TrySetException(ex);
                }
                else
                {
                    queue.TrySetResult(bytesTransferred.Value);
                }
            }
            catch (ObjectDisposedException objectDisp)
            {
                queue.TrySetException(objectDisp);
            }
            catch (Exception exception)
            {
                queue.TrySetException(exception);
            }
        }
    }

    /// <summary>
    /// The first call disposes everything and sets the flag; later calls only repeat the
    /// cancellation. The flag is set after Dispose(true), so it stays false if that call throws.
    /// </summary>
    private void DisposeInternal()
    {
        if (!_disposed)
        {
            Dispose(true);
            _disposed = true;
        }
        else
        {
            CancelPendingOperations();
        }
    }

    private Task ShutdownInternalSafeAsync() => _gate.ShutdownAsync(ShutdownSend);

    /// <summary>
    /// Close runs in finally so resources are released even when shutdown fails; errors from either
    /// step are swallowed, so Dispose and DisposeAsync do not throw for them.
    /// </summary>
    private async ValueTask DisposeInternalAsync()
    {
        try
        {
            try
            {
                await FuncUtils.Invoke(ShutdownInternalSafeAsync).ConfigureAwait(false);
            }
            finally
            {
                await FuncUtils.Invoke(OfferRefuseAsync).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // errors on dispose are ignored
        }
    }

    /// <summary>
    /// Locals are read once per field; the task-source fields are still null if no ReadAsync or
    /// WriteAsync was made, and Try calls leave completed targets unchanged.
    /// </summary>
    private void CancelPendingOperations()
    {
        var receiveTcs = _receiveTcs;
        if (receiveTcs != null)
            receiveTcs.TrySetCanceled();

        var sendTcs = _sendTcs;
        if (sendTcs != null)
            sendTcs.TrySetCanceled();

        var receiveQueue = _receiveQueue;
        if (receiveQueue != null)
            receiveQueue.TryCancel();

        var sendQueue = _sendQueue;
        if (sendQueue != null)
            sendQueue.TryCancel();
    }

    public override string ToString()
    {
        // Throws once the channel is disposed, like the I/O methods.
        _gate.CheckNotDisposed();
        return StringFormatter.Format("Channel Info: {0}", _gate);
    }

    Optional<ITransport2> IEntryProvider.Transport
    {
        get => Optional<ITransport2>.None;
    }

    Optional<Socket> IEntryProvider.Socket
    {
        get => (Optional<Socket>)_socket;
    }

    /// <summary>
    /// The awaiter is reset, started and returned as the same instance on each call in this
    /// direction.
    /// </summary>
    ResultAwaiter<int> AeadCipher.BeginReceive(ArraySegment<byte> buffer)
    {
        _gate.CheckNotDisposed();

        _receiveQueue.Reset();
        BeginAsync(_receiveQueue, buffer, __socketReceiveAsync, _receiveEventArgs);

        return _receiveQueue;
    }

    ResultAwaiter<int> AeadCipher.BeginSend(ArraySegment<byte> buffer)
    {
        _gate.CheckNotDisposed();

        _sendQueue.Reset();
        BeginAsync(_sendQueue, buffer, __socketSendAsync, _sendEventArgs);

        return _sendQueue;
    }

    /// <summary>
    /// Reads the receive timeout but writes both timeouts, so they stay equal when set only through
    /// this property; Socket timeouts are in milliseconds.
    /// </summary>
    int IConnectionStream.Timeout
    {
        get => _socket.ReceiveTimeout;
        set => _socket.ReceiveTimeout = _socket.SendTimeout = value;
    }

    /// <summary>
    /// SelectRead is true when data can be read or the connection was closed, after waiting up to
    /// the given microseconds.
    /// </summary>
    bool IConnectionStream.Poll(int microSeconds) => _socket.Poll(microSeconds, SelectMode.SelectRead);

    int IConnectionStream.Receive(byte[] buffer, int offset, int count)
    {
        _gate.CheckNotDisposed();

        try
        {
            return _socket.Receive(buffer, offset, count, SocketFlags.None);
        }
        catch (ObjectDisposedException)
        {
            // A socket disposed during a blocking receive reads as 0, the same as end of stream,
            // so callers treat it as a closed connection; Send has no such mapping.
            return 0;
        }
    }

    int IConnectionStream.Send(byte[] buffer, int offset, int count)
    {
        _gate.CheckNotDisposed();
        _gate.CheckCanSend();

        return _socket.Send(buffer, offset, count, SocketFlags.None);
    }

    /// <summary>
    /// Blocks the caller until the asynchronous shutdown and close finish.
    /// </summary>
    void IConnectionStream.Close() => Dispose();

    private void DisposeSocketResource()
    {
        ((IDisposable)_socket).Dispose();
        // The null is what BeginAsync checks to cancel later operations instead of starting them.
        _socket = null;
    }

    private void DisposeReceiveEventArgs()
    {
        _receiveEventArgs.Dispose();
        // A null event args also makes BeginAsync cancel instead of starting a receive.
        _receiveEventArgs = null;
    }

    private void DisposeSendEventArgs()
    {
        _sendEventArgs.Dispose();
        _sendEventArgs = null;
    }

    /// <summary>
    /// The final close is routed through the gate, which is given the synchronous disposal wrapped
    /// as a completed task.
    /// </summary>
    private Task OfferRefuseAsync() => _gate.CloseAsync(RefuseInternalSafeAsync);

    private Task RefuseInternalSafeAsync()
    {
        DisposeInternal();
        return CompletedTasks.Completed;
    }
}
