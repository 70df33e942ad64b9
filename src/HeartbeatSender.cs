using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Finished verify data of the server side: computes the server's and checks the client's.
/// </summary>
internal interface HeartbeatSender : IDisposable
{
	ByteSegment<byte> CalculateServerVerifyData(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId hashingAlgorithmId);

	bool VerifyClientData(Secret clientHandshakeTrafficSecret, TranscriptHash transcriptHash, ByteSegment<byte> clientVerifyData, HashingAlgorithmId hashingAlgorithmId);
}
