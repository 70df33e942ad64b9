using System;
using System.Security.Cryptography;

/// <summary>
/// ChaCha20-Poly1305 (RFC 8439) record transform computed by the platform's
/// <see cref="ChaCha20Poly1305"/>. The encryptor reads the tag with ReadOutput; the decryptor
/// checks it in Complete against the tag set beforehand.
/// </summary>
internal abstract class CryptoBuffer : ICipherTransform, ISimpleEncryptor, ISimpleDecryptor, IDisposable
{
	public enum Mode
	{
		Encrypt = 0,
		Decrypt = 1,
	}

	protected const int TagSize = 16;
	protected const int NonceSize = 12;
	protected const string InvalidTagLengthMessage = "Authentication tag must be 16 bytes long.";
	protected const string TagMismatchMessage = "Authentication tag mismatch.";

	private readonly Mode _mode;
	private ChaCha20Poly1305 _aead;
	private byte[] _iv;
	private byte[] _associatedData;
	private readonly byte[] _tag;
	private bool _disposed;

	protected CryptoBuffer(byte[] key, Mode mode)
	{
		if (key == null)
			throw new ArgumentNullException(nameof(key));
		_aead = new ChaCha20Poly1305(key);
		_mode = mode;
		_tag = new byte[TagSize];
		_associatedData = Array.Empty<byte>();
	}

	public int InputBlockSize => 1;

	/// <summary>
	/// Tag computed over the associated data and the ciphertext of the last transformed block.
	/// </summary>
	protected Memory<byte> TagBuffer => _tag;

	public void SetIV(byte[] iv)
	{
		if (iv == null)
			throw new ArgumentNullException(nameof(iv));
		if (iv.Length != NonceSize)
			throw new ArgumentException("IV must be exactly 12 bytes long.", nameof(iv));
		_iv = (byte[])iv.Clone();
	}

	public void SetAssociatedData(byte[] data)
	{
		_associatedData = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
	}

	public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		ThrowIfDisposed();
		if (_iv == null)
			throw new CryptographicException("IV has not been set.");

		ReadOnlySpan<byte> input = inputBuffer.AsSpan(inputOffset, inputCount);
		byte[] result = new byte[inputCount];
		if (_mode == Mode.Encrypt)
		{
			_aead.Encrypt(_iv, input, result, _tag, _associatedData);
		}
		else
		{
			// The platform decrypts only with a known tag, so the key stream (the encryption of
			// zeros) gives the plaintext, and encrypting that plaintext again gives the tag that
			// Complete checks.
			byte[] keyStream = new byte[inputCount];
			byte[] unusedTag = new byte[TagSize];
			_aead.Encrypt(_iv, keyStream, keyStream, unusedTag);
			for (int i = 0; i < inputCount; i++)
				result[i] = (byte)(input[i] ^ keyStream[i]);
			byte[] ciphertext = new byte[inputCount];
			_aead.Encrypt(_iv, result, ciphertext, _tag, _associatedData);
		}

		Complete();
		Buffer.BlockCopy(result, 0, outputBuffer, outputOffset, inputCount);
		return inputCount;
	}

	/// <summary>
	/// Runs after a block is transformed and before its output is handed out.
	/// </summary>
	protected virtual void Complete()
	{
	}

	protected void ComputeTag(Span<byte> destination)
	{
		new ReadOnlySpan<byte>(_tag).CopyTo(destination);
	}

	public int TransformSegments(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
	{
		SetIV(iv.ToArray());
		SetAssociatedData(aad.ToArray());
		int count = TransformFinalBlock(input.Array, input.Offset, input.Count, output.Array, output.Offset);
		ComputeTag(tag.Array.AsSpan(tag.Offset, TagSize));
		return count;
	}

	public int TransformSegmentsAlternate(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
	{
		if (this is IDecryptor decryptor)
			decryptor.SetAuthTag(tag.Array, tag.Offset, tag.Count);
		SetIV(iv.ToArray());
		SetAssociatedData(aad.ToArray());
		return TransformFinalBlock(input.Array, input.Offset, input.Count, output.Array, output.Offset);
	}

	private void ThrowIfDisposed()
	{
		if (_disposed)
			throw new ObjectDisposedException(GetType().Name);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing && _aead != null)
		{
			_aead.Dispose();
			_aead = null;
		}
		Array.Clear(_tag, 0, _tag.Length);
		_disposed = true;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
