using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

/// <summary>
/// Bounded queue of pending responses shared by the sending and the receiving side of a connection.
/// </summary>
internal class ResponseChannel : IDisposable {
    /// <summary>
    /// Makes sure the channel is disposed only once.
    /// </summary>
    private readonly CompletionGate disposeGate;

    /// <summary>
    /// Responses waiting to be received, in the order their requests were sent.
    /// </summary>
    private readonly Channel<PendingResponse> pending;

    /// <summary>
    /// Last request ID handed out.
    /// </summary>
    private uint lastRequestId;

    /// <summary>
    /// Current <see cref="ConnectionState"/> stored as a number for atomic access.
    /// </summary>
    private int state;

    private readonly bool keepAlive;

    private readonly int timeout;

    public bool KeepAlive => keepAlive;

    /// <summary>
    /// Time in milliseconds to wait for free room or for a pending response.
    /// </summary>
    public int Timeout => timeout;

    /// <summary>
    /// Reads the state through a no-op compare-exchange so every thread sees the latest value.
    /// </summary>
    public ConnectionState CurrentState => (ConnectionState)Interlocked.CompareExchange(ref state, -1, -1);

    public ResponseChannel(bool keepAlive, int timeout) {
        disposeGate = new CompletionGate();
        // At most 16 responses can wait at once; a full queue makes senders wait instead of
        // dropping, with a single sender and a single receiver.
        pending = Channel.CreateBounded<PendingResponse>(new BoundedChannelOptions(16) {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        });
        this.keepAlive = keepAlive;
        this.timeout = timeout;
    }

    /// <summary>
    /// Registers a new pending response for a request being sent.
    /// </summary>
    /// <returns>The pending response, or null when the channel is no longer open.</returns>
    public async Task<PendingResponse> SendAsync() {
        if (CurrentState != ConnectionState.Open) {
            return null;
        }

        // Increments before writing, so the first request gets ID 1 and an ID is used up even when
        // the write below fails.
        PendingResponse response = new PendingResponse(Interlocked.Increment(ref lastRequestId));
        if (pending.Writer.TryWrite(response)) {
            return response;
        }

        // The token cancels the wait after Timeout milliseconds, and the cancellation surfaces as
        // an exception rather than a null result.
        using (CancellationTokenSource cts = new CancellationTokenSource(Timeout)) {
            while (await pending.Writer.WaitToWriteAsync(cts.Token).ConfigureAwait(false)) {
                if (pending.Writer.TryWrite(response)) {
                    return response;
                }
            }
            // Reached when the writer was completed while waiting, so no room will ever come free.
            return null;
        }
    }

    /// <summary>
    /// Takes the next pending response to be received.
    /// </summary>
    /// <returns>The pending response, or null when the channel is closed or, after a graceful close, once the queue is empty.</returns>
    public async Task<PendingResponse> ReceiveAsync() {
        ConnectionState current = CurrentState;
        if (current != ConnectionState.Open && current != ConnectionState.Closing) {
            return null;
        }

        PendingResponse response;
        if (pending.Reader.TryRead(out response)) {
            return response;
        }

        using (CancellationTokenSource cts = new CancellationTokenSource(Timeout)) {
            while (await pending.Reader.WaitToReadAsync(cts.Token).ConfigureAwait(false)) {
                if (pending.Reader.TryRead(out response)) {
                    return response;
                }
            }
            // Reached when the writer was completed and the queue has been emptied.
            return null;
        }
    }

    /// <summary>
    /// Closes the channel for further requests.
    /// </summary>
    /// <param name="graceful">True moves an open channel to closing, false closes it at once.</param>
    public void Close(bool graceful) {
        // A graceful close only moves Open to Closing and leaves any other state alone; a hard
        // close always ends in Closed.
        int previous = graceful
            ? Interlocked.CompareExchange(ref state, (int)ConnectionState.Closing, (int)ConnectionState.Open)
            : Interlocked.Exchange(ref state, (int)ConnectionState.Closed);
        // Only the call that leaves Open completes the writer, so receivers can still drain what
        // is queued.
        if (previous != (int)ConnectionState.Open) {
            return;
        }
        pending.Writer.TryComplete();
    }

    public void Dispose() {
        // Later calls return here, so disposing twice has no effect.
        if (!disposeGate.TryClose()) {
            return;
        }

        int previous = Interlocked.CompareExchange(ref state, (int)ConnectionState.Closed, (int)ConnectionState.Open);
        try {
            if (previous == (int)ConnectionState.Open) {
                pending.Writer.TryComplete();
            }
            // Fails every response still queued, so nothing stays waiting on it forever.
            while (pending.Reader.TryRead(out PendingResponse response)) {
                response.Finish(ResponseStatus.ErrorOccurred);
            }
        } catch {
        }
    }
}
