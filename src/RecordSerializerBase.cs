/// <summary>
/// Writes the records of the TLS record protocol (RFC 8446, 5), protected when a key is given.
/// </summary>
internal interface RecordSerializerBase
{
	Tls13Result<SerializedRecord> Serialize(ByteSegment<byte> plainTextData, ContentType contentType, Optional<AeadEncryptor3> cipherKey, IRecordCounterSplit recordCounter);

	Tls13Result<SerializedRecord> Serialize(ByteSegment<byte> plainTextData, ContentType contentType, ProtocolVersion3 tlsVersion, Optional<AeadEncryptor3> cipherKey, IRecordCounterSplit recordCounter);
}
