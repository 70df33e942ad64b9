using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Running hash of the handshake transcript.
/// </summary>
internal interface HashService : IDisposable
{
	void AppendData(ByteSegment<byte> data);

	TranscriptHash EmptyHash { get; }

	HashService Clone();

	TranscriptHash Hash { get; }

	HashingAlgorithmId HashingAlgorithmId { get; }

	OptionalInt HashSize { get; }
}
