using System;

/// <summary>
/// Base of the ChaCha20 stream ciphers (RFC 8439): a 32-byte key, a 12-byte nonce and a 32-bit
/// block counter; data is processed in 64-byte blocks (kwg).
/// </summary>
internal abstract class CipherBase : IDisposable
{
	/// <summary>
	/// Block size in bytes.
	/// </summary>
	protected const int kwg = 64;

	private bool _disposed;

	/// <summary>
	/// Checks the key (32 bytes) and the nonce (12 bytes).
	/// </summary>
	protected static void hpk(byte[] key, byte[] nonce)
	{
		if (key == null)
			throw new ArgumentNullException(nameof(key));
		if (nonce == null)
			throw new ArgumentNullException(nameof(nonce));
		if (key.Length != 32)
			throw new ArgumentException("Key must be 32 bytes long.", nameof(key));
		if (nonce.Length != 12)
			throw new ArgumentException("Nonce must be 12 bytes long.", nameof(nonce));
	}

	/// <summary>
	/// Checks that the input and output ranges lie within their buffers.
	/// </summary>
	protected static void hpl(byte[] input, int inOff, int inLen, byte[] output, int outOff)
	{
		if (input == null)
			throw new ArgumentNullException(nameof(input));
		if (output == null)
			throw new ArgumentNullException(nameof(output));
		if (inOff < 0 || inLen < 0 || inOff > input.Length - inLen)
			throw new ArgumentOutOfRangeException(nameof(inOff));
		if (outOff < 0 || outOff > output.Length - inLen)
			throw new ArgumentOutOfRangeException(nameof(outOff));
	}

	/// <summary>
	/// Sets the nonce and counter of a cipher whose key is set by the derived class.
	/// </summary>
	protected void Initialize(byte[] key, byte[] nonce, int counter)
	{
		hpk(key, nonce);
		SetNonceAndCounter(nonce, counter);
	}

	/// <summary>
	/// Starts the key stream over with another nonce and counter, keeping the key.
	/// </summary>
	public void Reset(byte[] nonce, int counter)
	{
		if (_disposed)
			throw new ObjectDisposedException(GetType().Name);
		if (nonce == null)
			throw new ArgumentNullException(nameof(nonce));
		InitializeKey(nonce, counter);
	}

	/// <summary>
	/// XORs the input with the key stream into the output; returns the byte count.
	/// </summary>
	public virtual int ProcessBlocks(byte[] input, int inOff, int inLen, byte[] output, int outOff)
		=> throw new NotSupportedException();

	protected virtual void InitializeKey(byte[] nonce, int counter) => SetNonceAndCounter(nonce, counter);

	protected virtual void SetNonceAndCounter(byte[] nonce, int counter)
	{
	}

	/// <summary>
	/// Writes the one-time (Poly1305) key taken from the next key stream block.
	/// </summary>
	protected virtual void GenerateOneTimeKey(Span<byte> destination, nint length)
		=> throw new NotSupportedException();

	protected virtual void Dispose(bool disposing)
	{
		_disposed = true;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
