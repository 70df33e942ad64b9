/// <summary>
/// Computes and checks verify data by passing the injected hash service provider, a secret, a
/// transcript hash and a hashing algorithm id to VerifyDataCalculator. The client and server
/// methods do the same thing and differ only in parameter names. Each public method first checks
/// disposal, then rejects an invalid secret (the Secret or its inner Value) or an invalid
/// transcript hash with ArgumentException. The verify methods also reject invalid received data,
/// recompute the expected bytes and compare them with it. Dispose only sets a flag, and after it
/// every calculate and verify call throws.
/// </summary>
internal class FinishedVerifier : FinishedVerifierBase, System.IDisposable, HeartbeatSender
{
	private readonly HashServiceProvider _hashServiceProvider;
	private bool _disposed;

	/// <summary>
	/// The provider is needed by every calculation, so a null one fails here and not on first use.
	/// </summary>
	public FinishedVerifier(HashServiceProvider hashServiceProvider)
	{
		if (hashServiceProvider == null)
			throw new System.ArgumentNullException(nameof(hashServiceProvider));

		_hashServiceProvider = hashServiceProvider;
	}

	public ByteSegment<byte> CalculateClientVerifyData(Secret baseKey,
		TranscriptHash transcriptHash, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId)
	{
		ThrowIfDisposed();
		// Secret and its Value each have their own IsValid flag, and either being invalid is
		// rejected; the exception message is the parameter name.
		if (!baseKey.IsValid || !baseKey.Value.IsValid)
			throw new System.ArgumentException(nameof(baseKey));
		if (!transcriptHash.Hash.IsValid)
			throw new System.ArgumentException(nameof(transcriptHash));

		return calculateVerifyData(baseKey, transcriptHash, hashingAlgorithmId);
	}

	public bool VerifyClientData(Secret clientHandshakeTrafficSecret,
		TranscriptHash transcriptHash, ByteSegment<byte> clientVerifyData, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId)
	{
		ThrowIfDisposed();
		if (!clientHandshakeTrafficSecret.IsValid || !clientHandshakeTrafficSecret.Value.IsValid)
			throw new System.ArgumentException(nameof(clientHandshakeTrafficSecret));
		if (!transcriptHash.Hash.IsValid)
			throw new System.ArgumentException(nameof(transcriptHash));
		if (!clientVerifyData.IsValid)
			throw new System.ArgumentException(nameof(clientVerifyData));

		// The comparison starts both arrays at offset 0 and runs for calculatedVerifyData.Count
		// bytes, so the length comes from the recomputed side.
		var calculatedVerifyData = calculateVerifyData(clientHandshakeTrafficSecret, transcriptHash,
			hashingAlgorithmId);
		return ByteArrayHelper.AreEqual(calculatedVerifyData.ToArray(), 0, clientVerifyData.ToArray(), 0, calculatedVerifyData.Count);
	}

	public ByteSegment<byte> CalculateServerVerifyData(Secret baseKey,
		TranscriptHash transcriptHash, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId)
	{
		ThrowIfDisposed();
		if (!baseKey.IsValid || !baseKey.Value.IsValid)
			throw new System.ArgumentException(nameof(baseKey));
		if (!transcriptHash.Hash.IsValid)
			throw new System.ArgumentException(nameof(transcriptHash));

		return calculateVerifyData(baseKey, transcriptHash, hashingAlgorithmId);
	}

	public bool VerifyServerData(Secret baseKey, TranscriptHash transcriptHash,
		ByteSegment<byte> serverVerifyData, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId)
	{
		ThrowIfDisposed();
		if (!baseKey.IsValid || !baseKey.Value.IsValid) throw new System.ArgumentException(nameof(baseKey));
		if (!transcriptHash.Hash.IsValid) throw new System.ArgumentException(nameof(transcriptHash));
		if (!serverVerifyData.IsValid) throw new System.ArgumentException(nameof(serverVerifyData));

		var calculatedVerifyData = calculateVerifyData(baseKey, transcriptHash, hashingAlgorithmId);
		return ByteArrayHelper.AreEqual(calculatedVerifyData.ToArray(), 0, serverVerifyData.ToArray(), 0, calculatedVerifyData.Count);
	}

	public void Dispose()
	{
		// Repeated calls do nothing; nothing is released, and the flag only gates ThrowIfDisposed.
		if (_disposed)
			return;

		_disposed = true;
	}

	/// <summary>
	/// All four public methods derive their bytes through this one call.
	/// </summary>
	private ByteSegment<byte> calculateVerifyData(Secret baseKey, TranscriptHash transcriptHash,
		Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId) => VerifyDataCalculator.CalculateVerifyData(_hashServiceProvider, baseKey, transcriptHash, hashingAlgorithmId);

	/// <summary>
	/// Virtual so a subclass can extend the check; the runtime type is passed to the disposed
	/// exception.
	/// </summary>
	protected virtual void ThrowIfDisposed()
	{
		if (_disposed)
			ExceptionHelper2.ThrowDisposed(GetType());
	}

	protected void ReleaseResources(bool disposing)
	{
	}
}
