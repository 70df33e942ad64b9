using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Computes PSK binder entries.
/// </summary>
internal interface BinderEntryService : IDisposable
{
	OpaqueValue CreatePskBinderEntry(Secret baseKey, ByteSegment<byte> transcriptRawData, HashingAlgorithmId hashingAlgorithmId);
}
