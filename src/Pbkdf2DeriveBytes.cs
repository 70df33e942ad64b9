/*
 * Derives key bytes from a password and salt with PBKDF2 (RFC 2898), using HMAC over a selectable
 * hash (SHA-1 by default) and 1000 iterations by default. Each constructor sets the salt,
 * iteration count, HMAC and block size, then resets the output stream. GetBytes hands out
 * successive bytes of one continuous derived stream, computing whole hash-sized blocks through
 * ComputeBlock and keeping unused tail bytes in a buffer for the next call. Reset, or setting Salt
 * or IterationCount, restarts the stream from block 1.
 */
using System;
using System.Security.Cryptography;
using STD = global::System;

internal class Pbkdf2DeriveBytes : DeriveBytes
{
	private KeyedHashAlgorithm _hmac;

	private int _blockSize;

	private int _iterations;

	private byte[] _salt;

	/// <summary>
	/// One-based index of the next block to compute.
	/// </summary>
	private uint _block;

	/// <summary>
	/// _startIndex and _endIndex mark the unread leftover bytes in _buffer; they are equal only
	/// when both are zero.
	/// </summary>
	private int _startIndex;

	private int _endIndex;

	private byte[] _buffer;

	public Pbkdf2DeriveBytes(string password, int saltSize)
		: this(password, saltSize, 1000)
	{
	}

	public Pbkdf2DeriveBytes(string password, byte[] salt)
		: this(password, salt, 1000)
	{
	}

	public Pbkdf2DeriveBytes(string password, int saltSize, int iterations)
		: this(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1, password, saltSize, iterations)
	{
	}

	internal Pbkdf2DeriveBytes(Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId, string password, int saltSize, int iterations)
	{
		if (saltSize < 0)
		{
			throw new ArgumentOutOfRangeException("saltSize");
		}
		if (password == null)
		{
			throw new ArgumentNullException("password");
		}
		// A random salt shorter than 8 bytes is rejected by the Salt setter.
		byte[] array = new byte[saltSize];
		CryptoSettings.vqa().GetBytes(array);
		Salt = array;
		IterationCount = iterations;
		IHashAlgorithm hashAlgorithm = new Rebex.Security.Cryptography.HashingAlgorithm(hashingAlgorithmId).CreateTransform();
		_hmac = new HmacAlgorithm(hashAlgorithm, global::System.Text.Encoding.UTF8.GetBytes(password));
		// SHA-1 gives 160 / 8 = 20 bytes per block.
		_blockSize = hashAlgorithm.HashSize / 8;
		// The earlier ResetState calls from the setters ran before _blockSize was known, so this
		// call sizes _buffer correctly.
		ResetState();
	}

	public Pbkdf2DeriveBytes(string password, byte[] salt, int iterations)
		: this(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1, global::System.Text.Encoding.UTF8.GetBytes(password), salt, iterations)
	{
	}

	internal Pbkdf2DeriveBytes(Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId, StringOrBytes password, byte[] salt, int iterations)
		: this(hashingAlgorithmId, password.ToBytes(TextEncodings.dqs), salt, iterations)
	{
	}

	public Pbkdf2DeriveBytes(byte[] password, byte[] salt, int iterations)
		: this(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1, password, salt, iterations)
	{
	}

	internal Pbkdf2DeriveBytes(Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId, byte[] password, byte[] salt, int iterations)
	{
		if (password == null)
		{
			throw new ArgumentNullException("password");
		}
		Salt = salt;
		IterationCount = iterations;
		IHashAlgorithm hashAlgorithm = new Rebex.Security.Cryptography.HashingAlgorithm(hashingAlgorithmId).CreateTransform();
		_hmac = new HmacAlgorithm(hashAlgorithm, password);
		_blockSize = hashAlgorithm.HashSize / 8;
		ResetState();
	}

	/// <summary>
	/// Computes U1 = HMAC(salt || block index) and XORs each later Uj = HMAC(Uj-1) into it.
	/// </summary>
	private byte[] ComputeBlock()
	{
		// PBKDF2 requires the block index as a 4-byte big-endian integer.
		byte[] bytes = BitConverter.GetBytes(_block);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes, 0, bytes.Length);
		}
		_hmac.TransformBlock(_salt, 0, _salt.Length, _salt, 0);
		_hmac.TransformFinalBlock(bytes, 0, bytes.Length);
		byte[] array = _hmac.Hash;
		_hmac.Initialize();
		// array2 keeps U1 and accumulates the XOR; array is reassigned to each new Uj.
		byte[] array2 = array;
		for (int i = 1; i < _iterations; i++)
		{
			array = _hmac.ComputeHash(array);
			for (int j = 0; j < _blockSize; j++)
			{
				array2[j] ^= array[j];
			}
		}
		// Advancing the index makes the next call produce the following block of the stream.
		_block++;
		return array2;
	}

	private void ResetState()
	{
		if (_buffer != null)
		{
			STD.Array.Clear(_buffer, 0, _buffer.Length);
		}
		_buffer = new byte[_blockSize];
		_block = 1u;
		_startIndex = 0;
		_endIndex = 0;
	}

	public override void Reset()
	{
		ResetState();
	}

	public override byte[] GetBytes(int cb)
	{
		if (cb <= 0)
		{
			throw new ArgumentOutOfRangeException("cb");
		}
		byte[] array = new byte[cb];
		int num = 0;
		// With 20-byte blocks, GetBytes(30) returns block 1 plus 10 bytes of block 2 and keeps 10
		// in _buffer; GetBytes(5) then takes 5 of those; a further GetBytes(5) takes the last 5
		// and never reaches the loop.
		int num2 = _endIndex - _startIndex;
		if (num2 > 0)
		{
			if (cb < num2)
			{
				global::System.Array.Copy(_buffer, _startIndex, array, 0, cb);
				_startIndex += cb;
				return array;
			}
			global::System.Array.Copy(_buffer, _startIndex, array, 0, num2);
			num += num2;
			_startIndex = 0;
			_endIndex = 0;
		}
		while (num < cb)
		{
			byte[] array2 = ComputeBlock();
			num2 = cb - num;
			if (num2 > _blockSize)
			{
				global::System.Array.Copy(array2, 0, array, num, _blockSize);
				num += _blockSize;
				continue;
			}
			global::System.Array.Copy(array2, 0, array, num, num2);
			if (num2 < _blockSize)
			{
				// Stores the unused tail of the final block for the next GetBytes call.
				global::System.Array.Copy(array2, num2, _buffer, _startIndex, _blockSize - num2);
				_endIndex = _endIndex + _blockSize - num2;
			}
			return array;
		}
		return array;
	}

	public int IterationCount
	{
		get
		{
			return _iterations;
		}
		set
		{
			if (value <= 0)
			{
				throw new ArgumentOutOfRangeException("value");
			}
			_iterations = value;
			ResetState();
		}
	}

	public byte[] Salt
	{
		get
		{
			// Returns a copy so callers cannot alter the salt in use.
			return (byte[])_salt.Clone();
		}
		set
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (value.Length < 8)
			{
				throw new ArgumentException("Not enough data.", "value");
			}
			_salt = (byte[])value.Clone();
			ResetState();
		}
	}
}
