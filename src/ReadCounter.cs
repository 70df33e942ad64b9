/// <summary>
/// Sequence number of the records read (RFC 8446, 5.3).
/// </summary>
internal interface ReadCounter
{
	/// <summary>
	/// Sequence number of the next record to read.
	/// </summary>
	ulong Value { get; }

	/// <summary>
	/// Counts a record as read.
	/// </summary>
	void Increment();
}
