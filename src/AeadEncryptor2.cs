/// <summary>
/// Protects TLS 1.3 records (RFC 8446, 5.2).
/// </summary>
internal interface AeadEncryptor2 : ICipherState
{
	int Encrypt(ByteSegment<byte> plaintextFragment, ByteSegment<byte> nonce, ByteSegment<byte> additionalData, ByteSegment<byte> cipherFragment, ByteSegment<byte> authTag);
}
