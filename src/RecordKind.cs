/// <summary>
/// Outcome of deserializing one record. The zero value is not a valid kind.
/// </summary>
internal enum RecordKind
{
	Complete = 1,
	Incomplete = 2,

	Plaintext = Complete,
	ApplicationData = Complete,
	tyi = Incomplete,
}
