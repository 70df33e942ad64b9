/// <summary>
/// Result packing structure for <see cref="RecordSerializer"/>
/// </summary>
internal struct SerializedRecord
{
	/// <summary>
	/// Marked sensitive because it holds record bytes produced with the traffic key.
	/// </summary>
	[SensitiveData]
	private ByteSegment<byte> payload;

	[SensitiveData]
	private ulong sequenceNumber;

	/// <summary>
	/// Encrypted data.
	/// </summary>
	public ByteSegment<byte> Payload
	{
		get => payload;
	}

	/// <summary>
	/// Number of written records.
	/// </summary>
	public ulong SequenceNumber
	{
		get => sequenceNumber;
	}

	/// <summary>
	/// To structure pack incoming raw data
	/// </summary>
	/// <param name="bufferedData">Buffer of fully encrypted record.</param>
	/// <param name="writeRecordCounterFactor">Number of written records.</param>
	public SerializedRecord(ByteSegment<byte> bufferedData, ulong writeRecordCounterFactor)
	{
		payload = bufferedData;
		// This counts records written in one call, not an absolute sequence number.
		sequenceNumber = writeRecordCounterFactor;
	}
}
