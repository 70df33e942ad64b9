/*
 * Wraps an ITransport2 as a channel with both task-returning and synchronous reads and writes,
 * using an OperationGate to track disposal, in-flight receives and sends, and send shutdown. The
 * task-returning reads and writes still call the transport synchronously, inside a delegate handed
 * to CompletedTasks.Invoke. Flushing shuts down the send direction through the gate. Disposal
 * first shuts down sending and then closes the transport through the gate, discarding any
 * exception.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SocketChannel2 : IChannel, IAsyncReadWriter, IBufferedChannel, IDisposable, IAsyncDisposable, IAsyncReader, IEntryProvider, IConnectionStream
{
    private readonly OperationGate<SocketChannel2> _gate;
    private ITransport2 _socket;

    public SocketChannel2(ITransport2 socket)
    {
        if (socket == null)
            throw new ArgumentNullException("socket");

        _socket = socket;
        // The timeout starts at -1. Callers can change it later through IConnectionStream.Timeout.
        _socket.Timeout = -1;
        _gate = new OperationGate<SocketChannel2>();
    }

    /// <summary>
    /// Blocks on the async disposal path, so both dispose routes share one shutdown-then-close
    /// sequence.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().Wait();

    public ValueTask DisposeAsync() => DisposeCoreAsync();

    public Task<int> ReadAsync(ArraySegment<byte> segment)
    {
        _gate.CheckNotDisposed();
        _gate.BeginReceive();
        // The receive runs inside this delegate. The finally block pairs every BeginReceive with
        // an EndReceive, even when the receive throws.
        return CompletedTasks.Invoke<int>(() =>
        {
            try
            {
                return _socket.Receive(segment.Array, segment.Offset, segment.Count, SocketFlags.None);
            }
            catch (SocketException ex)
            {
                int code = NetResolver.GetErrorCode(ex);
                // interrupted call, aborted operation or would-block
                if (code == 10004 || code == 995 || code == 10035)
                    return 0;
                throw;
            }
            catch (ObjectDisposedException)
            {
                // A transport disposed during the read is reported as 0 bytes read rather than as
                // an exception.
                return 0;
            }
            finally
            {
                _gate.EndReceive();
            }
        });
    }

    public Task<int> WriteAsync(ArraySegment<byte> segment)
    {
        _gate.CheckNotDisposed();
        // The send is checked before it is registered. If the check throws, BeginSend has not run,
        // so no EndSend is owed.
        _gate.CheckCanSend();
        _gate.BeginSend();
        return CompletedTasks.Invoke<int>(() =>
        {
            try
            {
                return _socket.Send(segment.Array, segment.Offset, segment.Count, SocketFlags.None);
            }
            finally
            {
                _gate.EndSend();
            }
        });
    }

    public Task FlushAsync()
    {
        _gate.CheckNotDisposed();
        // Nothing is buffered here, so flushing means half-closing: the gate runs a shutdown of
        // the send direction.
        return ShutdownSendAsync();
    }

    public override string ToString()
    {
        _gate.CheckNotDisposed();
        return StringFormatter.Format("Channel Info: {0}", _gate);
    }

    private async ValueTask DisposeCoreAsync()
    {
        try
        {
            try
            {
                await ShutdownSendAsync().ConfigureAwait(false);
            }
            finally
            {
                // The finally block makes the close run even when the send shutdown throws. The
                // outer catch then discards any exception, so disposal never throws.
                await _gate.CloseAsync(new Func<Task>(CloseSocketAsync)).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
    }

    private Task ShutdownSendAsync() => _gate.ShutdownAsync(new Func<Task>(ShutdownSendCore));

    public Optional<ITransport2> Transport
    {
        get => OptionalFactory.Of<ITransport2>(_socket);
    }

    public Optional<Socket> Socket
    {
        // Always empty; only the transport itself is exposed, through Transport.
        get => Optional<Socket>.None;
    }

    int IConnectionStream.Timeout
    {
        get => _socket.Timeout;
        set => _socket.Timeout = value;
    }

    bool IConnectionStream.Poll(int microSeconds) => _socket.Poll(microSeconds, SelectMode2.Default2);

    int IConnectionStream.Receive(byte[] buffer, int offset, int count)
    {
        _gate.CheckNotDisposed();
        _gate.BeginReceive();
        try
        {
            return _socket.Receive(buffer, offset, count, SocketFlags.None);
        }
        catch (SocketException ex)
        {
            int code = NetResolver.GetErrorCode(ex);
            // interrupted call, aborted operation or would-block
            if (code == 10004 || code == 995 || code == 10035)
                return 0;
            throw;
        }
        catch (ObjectDisposedException)
        {
            // Mirrors the async read, returning 0 when the transport was disposed mid-receive.
            return 0;
        }
        finally
        {
            _gate.EndReceive();
        }
    }

    int IConnectionStream.Send(byte[] buffer, int offset, int count)
    {
        _gate.CheckNotDisposed();
        _gate.CheckCanSend();
        _gate.BeginSend();
        try
        {
            return _socket.Send(buffer, offset, count, SocketFlags.None);
        }
        finally
        {
            _gate.EndSend();
        }
    }

    void IConnectionStream.Close() => Dispose();

    private Task CloseSocketAsync()
    {
        // Atomically takes the transport and clears the field. A second close therefore sees null
        // and returns without closing again.
        ITransport2 socket = Interlocked.Exchange<ITransport2>(ref _socket, null);
        if (socket == null)
            return CompletedTasks.Completed;

        // Disposal is preferred when the transport supports it; otherwise its Close method is
        // used.
        if (socket is IDisposable disposable)
            disposable.Dispose();
        else
            socket.Close();

        return CompletedTasks.Completed;
    }

    private Task ShutdownSendCore()
    {
        _socket.Shutdown(SocketShutdown.Send);
        return CompletedTasks.Completed;
    }
}
