using System;

/// <summary>
/// State of an AEAD record protection key (RFC 8446, 5.2): the IV, the per-record nonce, the tag
/// size and the buffer the additional data is built in.
/// </summary>
internal interface ICipherState : IDisposable
{
	ByteSegment<byte> Iv { get; }

	PacketWriter HeaderBuffer();

	ByteSegment<byte> NonceCopy { get; }

	/// <summary>
	/// Size of the authentication tag.
	/// </summary>
	TagLength TagLength { get; }
}
