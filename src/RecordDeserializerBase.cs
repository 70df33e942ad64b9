/// <summary>
/// Reads the records of the TLS record protocol (RFC 8446, 5), removing the protection when a key
/// is given.
/// </summary>
internal interface RecordDeserializerBase
{
	Tls13Result<DeserializeRecordResult> Deserialize(ByteSegment<byte> recordBuffer, Optional<RecordHeader> recordHeader, Optional<AeadDecryptor3> cipherKey, ReadCounter readRecordCounter);
}
