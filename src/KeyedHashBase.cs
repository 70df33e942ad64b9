using System;
using System.Security.Cryptography;

/// <summary>
/// Base of keyed one-time message authenticators (Poly1305): the key is set once, the message
/// absorbed in 16-byte blocks, and the 16-byte tag written by WriteTag.
/// </summary>
internal abstract class KeyedHashBase : HashAlgorithm
{
	protected const string KeySizeError = "Key must be 32 bytes long.";

	protected KeyedHashBase()
	{
		HashSizeValue = 128;
	}

	public abstract bool IsFinalized { get; }

	public abstract byte[] GetHash();

	/// <summary>
	/// Writes the tag into the destination, which must hold 16 bytes.
	/// </summary>
	public void GetHash(Span<byte> destination) => WriteTag(destination);

	public abstract void Reset();

	protected abstract void SetKey(Span<byte> key);

	protected abstract void AbsorbFinalBlock(ulong low, ulong high);

	protected abstract void AbsorbBytes(byte[] data, int offset, int count, bool padBlock);

	protected abstract void WriteTag(Span<byte> destination);
}
