using System;
using System.Threading;

/// <summary>
/// A read or send request moving through the dataflow.
/// </summary>
internal interface IDataRequest
{
    HandshakeRoles Kind { get; }

    long Id { get; }

    int ConnectionId { get; }

    ByteSegment<byte> Segment { get; }

    bool IsEmpty { get; }

    bool IsCompleted { get; }

    CompletionSource<int> Completion { get; }

    CancellationTokenSource DataFlowSource { get; }

    void SetResult(int value);

    void SetException(Exception exception);

    void AddException(Exception exception);
}
