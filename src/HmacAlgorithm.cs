/*
 * Keeps precomputed inner and outer pads. The inner pad is fed on the first HashCore call, so
 * HashFinal can finish both a started message and an empty one. After each final hash the wrapped
 * hash is reset, so the object can be reused.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// HMAC (RFC 2104) over a hash transform: H((K ^ opad) | H((K ^ ipad) | message)). The block size
/// is 128 bytes for hashes of 384 bits and more (SHA-384, SHA-512), 64 bytes otherwise.
/// </summary>
internal sealed class HmacAlgorithm : KeyedHashAlgorithm
{
	private readonly IHashAlgorithm _hash;
	private readonly int _blockSize;
	private byte[] _innerPad;
	private byte[] _outerPad;
	private bool _started;

	public HmacAlgorithm(IHashAlgorithm hash, byte[] key)
	{
		if (hash == null)
			throw new ArgumentNullException(nameof(hash));
		if (key == null)
			throw new ArgumentNullException(nameof(key));
		_hash = hash;
		HashSizeValue = hash.HashSize;
		// HashSize is in bits: SHA-256 gives 256, so the block is 64 bytes; SHA-384 gives 384, so
		// it is 128.
		_blockSize = hash.HashSize >= 384 ? 128 : 64;
		Key = key;
	}

	public override byte[] Key
	{
		get { return (byte[])KeyValue.Clone(); }
		set
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			byte[] key = value;
			// A key longer than the block is replaced by its hash, so a 100-byte key under SHA-256
			// becomes 32 bytes. The wrapped hash is reset before and after, which drops any
			// message in progress.
			if (key.Length > _blockSize)
			{
				_hash.Reset();
				_hash.Process(key, 0, key.Length);
				key = _hash.GetHash();
				_hash.Reset();
			}
			KeyValue = (byte[])key.Clone();
			_innerPad = new byte[_blockSize];
			_outerPad = new byte[_blockSize];
			for (int i = 0; i < _blockSize; i++)
			{
				// A shorter key is padded with zeros up to the block size.
				byte k = i < key.Length ? key[i] : (byte)0;
				_innerPad[i] = (byte)(k ^ 0x36);
				_outerPad[i] = (byte)(k ^ 0x5C);
			}
			Initialize();
		}
	}

	public override void Initialize()
	{
		_hash.Reset();
		_started = false;
	}

	protected override void HashCore(byte[] array, int ibStart, int cbSize)
	{
		if (!_started)
		{
			_hash.Process(_innerPad, 0, _innerPad.Length);
			_started = true;
		}
		_hash.Process(array, ibStart, cbSize);
	}

	protected override byte[] HashFinal()
	{
		// With no data hashed, the inner hash covers only the inner pad.
		if (!_started)
			_hash.Process(_innerPad, 0, _innerPad.Length);
		byte[] inner = _hash.GetHash();
		_hash.Reset();
		_hash.Process(_outerPad, 0, _outerPad.Length);
		_hash.Process(inner, 0, inner.Length);
		byte[] result = _hash.GetHash();
		_hash.Reset();
		// Clearing the flag makes the next message start with the inner pad again.
		_started = false;
		return result;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_hash.Dispose();
			if (_innerPad != null)
				Array.Clear(_innerPad, 0, _innerPad.Length);
			if (_outerPad != null)
				Array.Clear(_outerPad, 0, _outerPad.Length);
		}
		base.Dispose(disposing);
	}
}
