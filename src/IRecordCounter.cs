/// <summary>
/// Sequence number of the next record to read, used to build its nonce (RFC 8446, 5.3).
/// </summary>
internal interface IRecordCounter
{
	ulong xym { get; }
}
