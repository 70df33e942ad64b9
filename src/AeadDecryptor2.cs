/// <summary>
/// Removes the protection of TLS 1.3 records (RFC 8446, 5.2).
/// </summary>
internal interface AeadDecryptor2 : ICipherState
{
	int Decrypt(ByteSegment<byte> cipherFragmentWithAuthTag, ByteSegment<byte> nonce, ByteSegment<byte> additionalData, ByteSegment<byte> plaintextFragment, ByteSegment<byte> authTag);
}
