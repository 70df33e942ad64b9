using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// Base of the record cipher states.
/// </summary>
internal class CipherStateBase : ICipherState, IDisposable
{
	private readonly PacketWriter _headerBuffer;
	private ByteSegment<byte> _iv;
	private bool _disposed;
	private ByteSegment<byte> _nonce;

	public CipherStateBase()
	{
		// The header buffer is rented once per state and handed back to the shared pool on
		// disposal, so it must not be used after Dispose.
		_headerBuffer = BufferPool2.SharedPool.Rent((ByteSegment<byte>)new byte[5]);
		_disposed = false;
	}

	/// <summary>
	/// Gets or sets the nonce.
	/// </summary>
	protected ByteSegment<byte> Nonce
	{
		get => _nonce;
		set => _nonce = value;
	}

	/// <summary>
	/// Gets or sets the IV.
	/// </summary>
	public ByteSegment<byte> Iv
	{
		get => _iv;
		set => _iv = value;
	}

	/// <summary>
	/// Gets the record header buffer.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public PacketWriter HeaderBuffer() => _headerBuffer;

	/// <summary>
	/// Gets the current nonce.
	/// </summary>
	public ByteSegment<byte> NonceCopy
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => _nonce;
	}

	/// <inheritdoc/>
	public void Dispose()
	{
		// A second Dispose call returns early, so the header buffer goes back to the pool only
		// once.
		if (_disposed) return;

		Dispose(true);
		_disposed = true;
	}

	/// <summary>
	/// Gets the length of the authentication tag.
	/// </summary>
	public TagLength TagLength
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => new TagLength(16);
	}

	/// <summary>
	/// Releases unmanaged and - optionally - managed resources
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected virtual void Dispose(bool disposing) => BufferPool2.SharedPool.Return(_headerBuffer);

	/// <summary>
	/// Throws if the object is disposed.
	/// </summary>
	[Conditional("DEBUG")]
	protected virtual void EnsureNotDisposed()
	{
		// The disposed check exists only in DEBUG builds.
		if (_disposed) ExceptionHelper2.ThrowDisposed(GetType());
	}

	protected void SetKeyBytes(ByteSegment<byte> keyBytes)
	{
		_iv = keyBytes;
		// The nonce buffer is reallocated only when the IV length changes, so repeated keys of the
		// same length reuse one buffer.
		if (_nonce.otu != _iv.otu) _nonce = (ByteSegment<byte>)new byte[_iv.otu];
	}
}
