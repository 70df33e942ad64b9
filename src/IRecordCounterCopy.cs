/// <summary>
/// Sequence number of the next record to write, used to build its nonce (RFC 8446, 5.3).
/// </summary>
internal interface IRecordCounterCopy
{
	ulong Value { get; }

	ulong xyn { get; }
}
