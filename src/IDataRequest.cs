/*
 * Interface for one request in the dataflow: its kind, id and payload segment, its completion
 * state, and members that complete it with an int result or an exception, cancel it or reset it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A read or send request moving through the dataflow (DataRequest).
/// </summary>
internal interface IDataRequest
{
    HandshakeRoles Kind { get; }

    long Id { get; }

    ByteSegment<byte> Segment { get; }

    bool IsEmpty { get; }

    bool IsCompleted { get; }

    CompletionSource<int> Completion { get; }

    CancellationTokenSource DataFlowSource { get; }

    Task<int> Task { get; }

    int PendingCount { get; }

    void SetResult(int value);

    void SetException(Exception exception);

    void AddException(Exception exception);

    void Cancel();

    void Reset();
}
