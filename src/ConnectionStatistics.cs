using System.Threading;

/// <summary>
/// Counters kept for one dataflow context.
/// </summary>
internal class ConnectionStatistics
{
	private long coalescedMessages;

	/// <summary>
	/// Handshake messages that arrived together with another message in one record.
	/// </summary>
	public long CoalescedMessages => Interlocked.Read(ref coalescedMessages);

	public void AddCoalescedMessages(int count) => Interlocked.Add(ref coalescedMessages, count);
}
