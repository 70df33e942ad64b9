using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Finished verify data of the client side: computes the client's and checks the server's.
/// </summary>
internal interface FinishedVerifierBase : IDisposable
{
	ByteSegment<byte> CalculateClientVerifyData(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId hashingAlgorithmId);

	bool VerifyServerData(Secret baseKey, TranscriptHash transcriptHash, ByteSegment<byte> serverVerifyData, HashingAlgorithmId hashingAlgorithmId);
}
