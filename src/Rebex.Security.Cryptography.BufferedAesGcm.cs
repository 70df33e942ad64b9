/*
 * Wraps the platform's AesGcm engine in encryptor and decryptor objects that the factory creates.
 * A transform is built from a key and parameters. The IV, associated data and tag are then set,
 * either through the setters or per call through TransformSegments. TransformFinalBlock processes
 * one whole message in a single call. On encryption the engine writes the computed tag into the
 * tag buffer, and on decryption it checks the data against the tag that was set. After Dispose,
 * every member that calls ThrowIfDisposed throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

internal partial class AesGcmCipherFactory : ICipherFactory
{
	public partial class AesGcmTransform : IEncryptor, ICipherTransform, IDisposable, IDecryptor, ISimpleEncryptor, ISimpleDecryptor
	{
		private readonly AesGcm m_engine;

		/// <summary>
		/// Tag length in bytes, taken from parameters.ppt; it sizes the initial tag buffer and is
		/// the only length SetAuthTag accepts.
		/// </summary>
		private readonly int m_blockSize;

		private readonly bool m_encrypt;

		private ByteSegment<byte> m_iv;

		private ByteSegment<byte> m_aad;

		private ByteSegment<byte> m_tag;

		private bool m_disposed;

		public int InputBlockSize
		{
			get
			{
				ThrowIfDisposed();
				// Fixed at 16 whatever the parameters say.
				return 16;
			}
		}

		public AesGcmTransform(byte[] key, CipherParameters parameters, bool encrypt)
		{
			m_blockSize = parameters.ppt;
			ShiftMaskHelper.dvf(m_blockSize, "parameters");
			if (parameters.ppu != 16)
			{
				throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("parameters", parameters.ppu, "Unsupported block size.");
			}
			m_engine = new AesGcm(key);
			m_encrypt = encrypt;
			// Initial tag buffer: encryption fills it, and decryption compares against it once
			// SetAuthTag has copied a tag in.
			m_tag = (ByteSegment<byte>)new byte[m_blockSize];
			m_disposed = false;
		}

		public void Dispose()
		{
			// Repeated Dispose calls do nothing, so the engine is disposed at most once.
			if (m_disposed)
			{
				return;
			}
			m_engine.Dispose();
			m_disposed = true;
		}

		public void SetAssociatedData(byte[] data)
		{
			ThrowIfDisposed();
			m_aad = (ByteSegment<byte>)data;
		}

		public void SetAuthTag(byte[] tag, int tagOffset, int tagSize)
		{
			ThrowIfDisposed();
			if (tagSize != m_blockSize)
			{
				throw new InvalidOperationException("Invalid authentication tag size.");
			}
			// Copies into the current tag buffer rather than keeping a reference to the caller's
			// array.
			Array.Copy(tag, tagOffset, m_tag.ots, 0, tagSize);
		}

		public int ReadOutput(byte[] buffer, int offset)
		{
			ThrowIfDisposed();
			m_tag.ogh(ArrayExtensions.AsSpan<byte>(buffer, offset));
			return m_tag.otu;
		}

		public void SetIV(byte[] rgbIV)
		{
			ThrowIfDisposed();
			if (rgbIV.Length != 12)
			{
				throw new ArgumentException($"IV must be exactly {12} bytes long.", "rgbIV");
			}
			m_iv = (ByteSegment<byte>)rgbIV;
		}

		public int TransformSegments(ByteSegment<byte> src, ByteSegment<byte> result, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
		{
			return Transform(src, result, iv, tag, aad);
		}

		public int TransformSegmentsAlternate(ByteSegment<byte> src, ByteSegment<byte> result, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
		{
			return Transform(src, result, iv, tag, aad);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private int Transform(ByteSegment<byte> src, ByteSegment<byte> result, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
		{
			ThrowIfDisposed();
			// The per-call IV, tag and associated data replace any earlier values and stay in
			// effect for later TransformFinalBlock calls.
			m_iv = iv;
			m_tag = tag;
			m_aad = aad;
			return TransformFinalBlock(src.ots, src.ott, src.otu, result.ots, result.ott);
		}

		public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			ThrowIfDisposed();
			ReadOnlySpan<byte> input = new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount);
			// Output is exactly inputCount bytes long, because GCM ciphertext and plaintext are
			// the same length; a buffer too short for that makes the span constructor throw.
			Span<byte> output = new Span<byte>(outputBuffer, outputOffset, inputCount);
			// The engine takes the same buffer for input and output, but not two ranges that only
			// partly overlap, so such input is copied first.
			if (inputBuffer == outputBuffer && inputOffset != outputOffset && input.Overlaps(output))
			{
				// For example, input at 0..31 and output at 8..39 in one array overlap only
				// partly, so the input is copied to a new array first.
				input = input.ToArray();
			}
			if (m_encrypt)
			{
				// The engine writes the computed tag into m_tag, and ReadOutput hands it to the
				// caller from there.
				m_engine.Encrypt(m_iv, input, output, m_tag, m_aad);
			}
			else
			{
				// If m_tag does not match the IV, ciphertext and associated data, the engine
				// throws.
				m_engine.Decrypt(m_iv, input, m_tag, output, m_aad);
			}
			return inputCount;
		}

		private void ThrowIfDisposed()
		{
			if (m_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
		}
	}

	public static ICipherFactory CreateIfSupported()
	{
		// Tries to create an engine with a throwaway 16-byte key; any exception means AesGcm is
		// unavailable here, and null is returned.
		try
		{
			using AesGcm aesGcm = new AesGcm(new byte[16]);
		}
		catch (Exception)
		{
			return null;
		}
		return new AesGcmCipherFactory();
	}

	/// <summary>
	/// All four creators build the same transform type and differ only in direction.
	/// </summary>
	IDecryptor ICipherFactory.CreateDecryptor(byte[] key, CipherParameters parameters)
	{
		return new AesGcmTransform(key, parameters, encrypt: false);
	}

	IEncryptor ICipherFactory.CreateEncryptor(byte[] key, CipherParameters parameters)
	{
		return new AesGcmTransform(key, parameters, encrypt: true);
	}

	public ISimpleEncryptor CreateSimpleEncryptor(byte[] rgbKey, CipherParameters parameters)
	{
		return new AesGcmTransform(rgbKey, parameters, encrypt: true);
	}

	public ISimpleDecryptor CreateSimpleDecryptor(byte[] rgbKey, CipherParameters parameters)
	{
		return new AesGcmTransform(rgbKey, parameters, encrypt: false);
	}
}
