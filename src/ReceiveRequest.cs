using System.Threading;

/// <summary>
/// A receive request of a dataflow channel: an empty segment means the data is kept in the
/// channel's buffer.
/// </summary>
internal class ReceiveRequest : DataRequest
{
    public ReceiveRequest(ByteSegment<byte> segment, int channelId, long sequenceNumber, CancellationTokenSource dataFlowCts)
        : base(HandshakeRoles.ReadLimitReached, segment, channelId, sequenceNumber, dataFlowCts)
    {
    }
}
