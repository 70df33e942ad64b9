using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Whether a <see cref="HashingAlgorithm"/> computes a plain hash or an HMAC keyed by SetKey.
	/// </summary>
	public enum HashingAlgorithmKeyMode
	{
		None = 0,
		HMAC = 1,
	}

	/// <summary>
	/// Hash or HMAC of one algorithm, computed by the platform's System.Security.Cryptography.
	/// </summary>
	public partial class HashingAlgorithm : IDisposable
	{
		private readonly HashingAlgorithmId _algorithm;
		private HashingAlgorithmKeyMode _keyMode;
		private byte[] _key;
		private bool _disposed;

		public HashingAlgorithm(HashingAlgorithmId id)
			: this(id, false)
		{
		}

		/// <summary>
		/// skipFipsCheck allows algorithms not approved by FIPS (MD5) where a FIPS policy is set.
		/// </summary>
		public HashingAlgorithm(HashingAlgorithmId id, bool skipFipsCheck)
		{
			if (!IsSupported(id))
				throw new CryptographicException("Unsupported hash algorithm (" + id + ").");
			_algorithm = id;
		}

		public HashingAlgorithmId Algorithm => _algorithm;

		public HashingAlgorithmKeyMode KeyMode
		{
			get { return _keyMode; }
			set { _keyMode = value; }
		}

		public void SetKey(byte[] key)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			_key = (byte[])key.Clone();
		}

		public byte[] ComputeHash(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
			using (var transform = CreateTransform())
			{
				transform.Process(data, 0, data.Length);
				return transform.GetHash();
			}
		}

		internal Transform CreateTransform()
		{
			if (_disposed)
				throw new ObjectDisposedException(GetType().Name);
			if (_keyMode == HashingAlgorithmKeyMode.HMAC)
			{
				if (_key == null)
					throw new CryptographicException("HMAC key has not been set.");
				return new Transform(IncrementalHash.CreateHMAC(GetName(_algorithm), _key), _algorithm);
			}
			return new Transform(IncrementalHash.CreateHash(GetName(_algorithm)), _algorithm);
		}

		/// <summary>
		/// Size of the hash in bytes, or null for an unknown id.
		/// </summary>
		public static int? GetHashByteSize(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD4:
				case HashingAlgorithmId.MD5:
					return 16;
				case HashingAlgorithmId.SHA1:
					return 20;
				case HashingAlgorithmId.SHA224:
					return 28;
				case HashingAlgorithmId.SHA256:
					return 32;
				case HashingAlgorithmId.SHA384:
					return 48;
				case HashingAlgorithmId.SHA512:
					return 64;
				default:
					return null;
			}
		}

		/// <summary>
		/// MD4 and SHA-224 have no platform implementation and are reported unsupported.
		/// </summary>
		public static bool IsSupported(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD5:
				case HashingAlgorithmId.SHA1:
				case HashingAlgorithmId.SHA256:
				case HashingAlgorithmId.SHA384:
				case HashingAlgorithmId.SHA512:
					return true;
				default:
					return false;
			}
		}

		public static byte[] ComputeHash(HashingAlgorithmId id, byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
			switch (id)
			{
				case HashingAlgorithmId.MD5:
					return MD5.HashData(data);
				case HashingAlgorithmId.SHA1:
					return SHA1.HashData(data);
				case HashingAlgorithmId.SHA256:
					return SHA256.HashData(data);
				case HashingAlgorithmId.SHA384:
					return SHA384.HashData(data);
				case HashingAlgorithmId.SHA512:
					return SHA512.HashData(data);
				default:
					throw new CryptographicException("Unsupported hash algorithm (" + id + ").");
			}
		}

		internal static System.Security.Cryptography.HashAlgorithm CreateHash(HashingAlgorithmId id, bool skipFipsCheck)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD5:
					return MD5.Create();
				case HashingAlgorithmId.SHA1:
					return SHA1.Create();
				case HashingAlgorithmId.SHA256:
					return SHA256.Create();
				case HashingAlgorithmId.SHA384:
					return SHA384.Create();
				case HashingAlgorithmId.SHA512:
					return SHA512.Create();
				default:
					throw new CryptographicException("Unsupported hash algorithm (" + id + ").");
			}
		}

		internal static HashAlgorithmName GetName(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD5:
					return HashAlgorithmName.MD5;
				case HashingAlgorithmId.SHA1:
					return HashAlgorithmName.SHA1;
				case HashingAlgorithmId.SHA256:
					return HashAlgorithmName.SHA256;
				case HashingAlgorithmId.SHA384:
					return HashAlgorithmName.SHA384;
				case HashingAlgorithmId.SHA512:
					return HashAlgorithmName.SHA512;
				default:
					throw new CryptographicException("Unsupported hash algorithm (" + id + ").");
			}
		}

		public void Dispose()
		{
			if (_key != null)
				Array.Clear(_key, 0, _key.Length);
			_disposed = true;
		}

		/// <summary>
		/// Incremental hash or HMAC; GetHash returns the value and starts over with the same key.
		/// It is the IHashAlgorithm of the callers (see HashingAlgorithm.Transform.cs).
		/// </summary>
		internal sealed partial class Transform : IDisposable
		{
			private readonly IncrementalHash _hash;
			private readonly int _hashSize;

			public Transform(IncrementalHash hash, HashingAlgorithmId id)
			{
				_hash = hash;
				_hashSize = GetHashByteSize(id).Value * 8;
			}

			public int HashSize => _hashSize;

			public void Process(byte[] buffer, int offset, int count) => _hash.AppendData(buffer, offset, count);

			public byte[] GetHash() => _hash.GetHashAndReset();

			public void Reset()
			{
				// GetHashAndReset leaves the state fresh; data appended since is dropped here.
				_hash.GetHashAndReset();
			}

			public void Dispose() => _hash.Dispose();
		}
	}
}
