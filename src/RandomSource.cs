/*
 * Draws random bytes from CryptoSettings.vqb and builds uint values from four of them. After
 * Dispose, every call throws.
 */
using System;

/// <summary>
/// Provider of randomness.
/// </summary>
internal class RandomSource : RandomBase, IDisposable
{
	private bool _disposed;

	public ByteSegment<byte> GenerateRandomBytes(int numberOfBytes)
	{
		EnsureNotDisposed();

		// A count of zero or less throws.
		if (numberOfBytes <= 0) throw new ArgumentOutOfRangeException(nameof(numberOfBytes));

		return (ByteSegment<byte>)CryptoSettings.vqb(numberOfBytes);
	}

	public uint NextUInt32() => BitConverter.ToUInt32(GenerateRandomBytes(4).ogg(), 0);

	/// <summary>
	/// A mod of 0 throws DivideByZeroException.
	/// </summary>
	public uint NextUInt32(uint mod) => NextUInt32() % mod;

	public void Dispose()
	{
		if (_disposed) return;

		Dispose5(true);
		_disposed = true;
	}

	protected void Dispose5(bool disposing)
	{
	}

	protected virtual void EnsureNotDisposed()
	{
		if (_disposed) ExceptionHelper2.ThrowDisposed(GetType());
	}
}
