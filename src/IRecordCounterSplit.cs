/// <summary>
/// Sequence number of the records written (RFC 8446, 5.3).
/// </summary>
internal interface IRecordCounterSplit : IRecordCounterCopy
{
	/// <summary>
	/// Counts a record as written.
	/// </summary>
	void Increment();
}
