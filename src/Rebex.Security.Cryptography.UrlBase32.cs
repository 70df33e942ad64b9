/*
 * Derives a stream of key bytes from a password and salt. Each block is the previous block
 * followed by the password and the salt, hashed Iterations times. The first block starts from an
 * empty digest. GetBytes serves buffered leftover bytes first, then new blocks, and keeps the
 * unused tail of the last block for the next call. Setting Salt or Iterations, or calling Reset,
 * restarts the sequence from the first block.
 */
using System;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Cryptography;

internal class Pbkdf1DeriveBytes : DeriveBytes
{
	internal Pbkdf1DeriveBytes(HashingAlgorithmId alg, StringOrBytes password, byte[] salt, int iterations)
	{
		if (password.IsNull)
		{
			throw new ArgumentNullException("password");
		}
		// The hash and its size in bytes must be set before Salt and Iterations. Their setters
		// call ResetState, which sizes _buffer by _hashSize.
		this._hash = new HashingAlgorithm(alg).CreateTransform();
		this._hashSize = this._hash.HashSize / 8;
		this._password = password.ToBytes(TextEncodings.dqs);
		this.Salt = salt;
		this.Iterations = iterations;
		this.ResetState();
	}

	private byte[] ComputeNextBlock()
	{
		// Builds previous digest, then password, then salt. For the first block _digest is empty,
		// so the input is just the password followed by the salt.
		byte[] data = new byte[this._digest.Length + this._password.Length + this._salt.Length];
		this._digest.CopyTo(data, 0);
		this._password.CopyTo(data, this._digest.Length);
		this._salt.CopyTo(data, this._digest.Length + this._password.Length);
		this._digest = data;
		// Each pass hashes the whole current _digest and then resets the transform, so the next
		// pass starts fresh. With Iterations set to 1, a block is a single hash.
		for (int i = 0; i < this._iterations; i++)
		{
			this._hash.Process(this._digest, 0, this._digest.Length);
			this._digest = this._hash.GetHash();
			this._hash.Reset();
		}
		return this._digest;
	}

	private void ResetState()
	{
		// Old key material is zeroed before the arrays are replaced. The empty _digest makes the
		// next block start from the password and salt alone.
		if (this._buffer != null)
		{
			Array.Clear(this._buffer, 0, this._buffer.Length);
		}
		this._buffer = new byte[this._hashSize];
		if (this._digest != null)
		{
			Array.Clear(this._digest, 0, this._digest.Length);
		}
		this._digest = new byte[0];
		this._bufferStart = 0;
		this._bufferEnd = 0;
	}

	public override void Reset()
	{
		this.ResetState();
	}

	public override byte[] GetBytes(int cb)
	{
		if (cb <= 0)
		{
			throw new ArgumentOutOfRangeException("cb");
		}
		byte[] result = new byte[cb];
		int available = this._bufferEnd - this._bufferStart;
		int copied = 0;
		// Example with a 20-byte hash. GetBytes(30) takes one full block, then 10 bytes of a
		// second block, and stores the other 10 in _buffer with _bufferEnd set to 10. A following
		// GetBytes(5) copies from the buffer and moves _bufferStart to 5. A further GetBytes(5)
		// empties the buffer and resets both indexes, without hashing anything.
		if (available > 0)
		{
			if (cb < available)
			{
				Array.Copy(this._buffer, this._bufferStart, result, 0, cb);
				this._bufferStart += cb;
				return result;
			}
			Array.Copy(this._buffer, this._bufferStart, result, 0, available);
			copied += available;
			this._bufferStart = 0;
			this._bufferEnd = 0;
		}
		while (copied < cb)
		{
			byte[] block = this.ComputeNextBlock();
			int remaining = cb - copied;
			if (remaining <= this._hashSize)
			{
				Array.Copy(block, 0, result, copied, remaining);
				// Both indexes are zero at this point, so the unused tail lands at the start of
				// _buffer. If remaining equals _hashSize, nothing is stored.
				Array.Copy(block, remaining, this._buffer, this._bufferStart, this._hashSize - remaining);
				this._bufferEnd = this._bufferEnd + this._hashSize - remaining;
				return result;
			}
			Array.Copy(block, 0, result, copied, this._hashSize);
			copied += this._hashSize;
		}
		return result;
	}

	public int Iterations
	{
		get
		{
			return this._iterations;
		}
		set
		{
			if (value <= 0)
			{
				throw new ArgumentOutOfRangeException("value");
			}
			this._iterations = value;
			this.ResetState();
		}
	}

	public byte[] Salt
	{
		get
		{
			return (byte[])this._salt.Clone();
		}
		set
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			// Salts shorter than 8 bytes are rejected. Both the getter and the setter copy the
			// array, so callers cannot change the stored salt in place.
			if (value.Length < 8)
			{
				throw new ArgumentException("Not enough data.", "value");
			}
			this._salt = (byte[])value.Clone();
			this.ResetState();
		}
	}

	private IHashAlgorithm _hash;

	private int _hashSize;

	private byte[] _password;

	private int _iterations;

	private byte[] _salt;

	private byte[] _digest;

	private int _bufferStart;

	private int _bufferEnd;

	private byte[] _buffer;
}
