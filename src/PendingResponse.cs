using System;
using System.Threading.Tasks;

/// <summary>
/// Response awaited for a request that was sent over a connection.
/// </summary>
internal class PendingResponse {
    /// <summary>
    /// Completed once the response headers have arrived.
    /// </summary>
    private readonly TaskCompletionSource headersReceived;

    /// <summary>
    /// Completed once the whole response has been processed.
    /// </summary>
    private readonly TaskCompletionSource completed;

    private readonly CompletionGate gate;

    private readonly uint requestId;

    public uint RequestId => requestId;

    public Task HeadersTask => headersReceived.Task;

    public Task CompletionTask => completed.Task;

    public bool IsGateOpen => gate.IsOpen;

    public ConnectionHeaderKind Request2 { get; set; }

    public ResponseStatus Result { get; set; }

    public PendingResponse(uint requestId) {
        this.requestId = requestId;
        headersReceived = new TaskCompletionSource();
        completed = new TaskCompletionSource();
        gate = new CompletionGate();
    }

    public void SetHeadersReceived() {
        headersReceived.TrySetResult();
    }

    /// <summary>
    /// Marks the response as finished, optionally with a final status.
    /// </summary>
    /// <param name="status">Final status, or null to keep the current one.</param>
    public void Finish(ResponseStatus status = null) {
        // A final status also closes the gate before it is stored.
        if (status != null) {
            IsClosed();
            Result = status;
        }
        // TrySetResult lets Finish be called more than once without throwing.
        completed.TrySetResult();
    }

    public bool IsClosed() {
        return gate.TryClose();
    }

    /// <summary>
    /// Clears the result so the response can be awaited again.
    /// </summary>
    public void Reset() {
        // Only a response that already has a result can be reset.
        if (Result == null) {
            throw new InvalidOperationException("Invalid method call.");
        }
        Result = null;
        // Reopens the gate so a later Finish with a status can close it again.
        gate.Reset();
    }

    public override string ToString() {
        return $"{RequestId} Request({HeadersTask.IsCompleted}) Response({CompletionTask.IsCompleted})";
    }
}
