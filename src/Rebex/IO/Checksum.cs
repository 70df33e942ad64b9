using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rebex.Security.Cryptography;

namespace Rebex.IO
{
	/// <summary>
	/// Represents a buffer checksum.
	/// </summary>
	partial struct Checksum : IComparable
	{
		private readonly ChecksumAlgorithm _algorithm;

		private readonly byte[] _checksum;

		private string _value;

		/// <summary>
		/// Hashing algorithm used to compute this checksum.
		/// </summary>
		public ChecksumAlgorithm Algorithm
		{
			get { return _algorithm; }
		}

		/// <summary>
		/// Returns copy of stored checksum bytes.
		/// </summary>
		public byte[] GetBytes()
		{
			return (byte[])_checksum.Clone();
		}

		/// <summary>
		/// String representation of checksum.
		/// </summary>
		public string Text
		{
			get { return ToString(); }
		}

		/// <summary>
		/// Initialize new checkSum instance with the specified checkSum algorithm and checkSum itself.
		/// </summary>
		/// <param name="algorithm">The hashing algorithm used to construct hash.</param>
		/// <param name="checksum">The hash itself.</param>
		public Checksum(ChecksumAlgorithm algorithm, byte[] checksum)
		{
			Algorithms.CheckSupported(algorithm, "algorithm");
			_algorithm = algorithm;
			// The array is stored without copying, so later changes by the caller show through.
			_checksum = checksum;
			_value = null;
		}

		#region Implicit Conversions, Object Overrides

		/// <summary>
		/// Define implicit conversion from checksum to string. It returns the value of <see cref="Text"/>.
		/// </summary>
		/// <param name="checksum">The checksum to be converted to the string.</param>
		/// <returns>String representation of the checksum would be returned.</returns>
		public static implicit operator string(Checksum checksum)
		{
			return checksum.ToString();
		}

		/// <summary>
		/// Determine whether this Checksum and another specified Checksum object are equal. If an object is not the checksum it is treated as non equal.
		/// </summary>
		/// <param name="obj">The object to be compared.</param>
		public override bool Equals(object obj)
		{
			return CompareTo(obj) == 0;
		}

		/// <summary>
		/// Compares with another checksum: first by algorithm, then byte by byte, then by length.
		/// Anything that is not a checksum sorts after it.
		/// </summary>
		/// <param name="obj">The object to be compared.</param>
		public int CompareTo(object obj)
		{
			if (!(obj is Checksum))
				return 1;
			Checksum other = (Checksum)obj;
			int result = ((int)_algorithm).CompareTo((int)other._algorithm);
			if (result != 0)
				return result;
			byte[] a = _checksum ?? new byte[0];
			byte[] b = other._checksum ?? new byte[0];
			for (int i = 0; i < a.Length && i < b.Length; i++)
			{
				if (a[i] != b[i])
					return a[i].CompareTo(b[i]);
			}
			return a.Length.CompareTo(b.Length);
		}

		/// <summary>
		/// Return the hashcode for the checksum, computed by rotating and XOR-ing the checksum bytes.
		/// </summary>
		public override int GetHashCode()
		{
			uint h = 0;
			// Each step rotates h left by one bit and XORs in the next byte, so byte order changes
			// the result.
			for (uint i = 0; i < _checksum.Length; i++)
				h = _checksum[i] ^ (h << 1 | h >> 31);
			return (int)h;
		}

		/// <summary>
		/// Return string representation of the checksum.
		/// </summary>
		public override string ToString()
		{
			// The text form is cached on first use; because this is a struct, a copy may compute
			// it again.
			return _value ?? (_value = StringFormatter.xho(_checksum));
		}
		#endregion Implicit Conversions, Object Overrides

		private struct ReadableSeekable
		{
			public readonly Action<SeekOrigin, long> Seek;
			public readonly Func<byte[], int, int, int> Read;

			public ReadableSeekable(Action<SeekOrigin, long> seek, Func<byte[], int, int, int> read)
			{
				Seek = seek;
				Read = read;
			}
		}

		static ulong GetChecksum(ReadableSeekable file, ulong maxLength, ChecksumAlgorithm hashingAlgorithmId, out byte[] hash)
		{
			var bytesRead = 0;
			using (var hashingAlgorithm = new HashingAlgorithm((HashingAlgorithmId)hashingAlgorithmId, true))
			using (var hashTransformer = hashingAlgorithm.CreateTransform())
			{
				var buffer = new byte[65536];
				var remLength = maxLength;
				do
				{
					// The cast is within int range because the minimum never exceeds the
					// 65536-byte buffer.
					var toRead = (int)Math.Min(remLength, (uint)buffer.Length);
					bytesRead = file.Read(buffer, 0, toRead);
					if (bytesRead > 0)
					{
						hashTransformer.Process(buffer, 0, bytesRead);
						remLength -= (ulong)bytesRead;
					}
					// allow file to shrink, but don't allow it to grow
					if (bytesRead < toRead)
						break;
				}
				while (remLength != 0);
				hash = hashTransformer.GetHash();
				// Returns the bytes actually hashed, which is less than maxLength when the source
				// ends early.
				return maxLength - remLength;
			}
		}

		internal static byte[] Compute(
			 IFileStream file, ChecksumAlgorithm hashingAlgorithmId,
			long? offset, ulong length, uint blockSize)
		{
			return Compute(new ReadableSeekable(
				(origin, idx) => file.Seek((FileSeekOrigin)origin, idx),
				file.Read
				), hashingAlgorithmId, offset, length, blockSize);
		}

		internal static byte[] Compute(
			Stream stream, ChecksumAlgorithm hashingAlgorithmId,
			long? offset, ulong length, uint blockSize)
		{
			return Compute(new ReadableSeekable(
				(origin, idx) => stream.Seek(idx, origin),
				stream.Read
				), hashingAlgorithmId, offset, length, blockSize);
		}

		private static byte[] Compute(ReadableSeekable file, ChecksumAlgorithm hashAlgId,
			long? offset, ulong length, uint blockSize)
		{
			byte[] hash = null;
			byte[] firstHash = null;
			var hashes = default(LightList<byte[], ManagedArrayAllocator<byte[]>>);

			if (offset.HasValue)
				file.Seek(SeekOrigin.Begin, offset.Value);

			// A length of zero means no limit, so the whole rest of the data is hashed;
			// ulong.MaxValue serves as that limit.
			var remainingLength = (length == 0) ? ulong.MaxValue : length;

			do
			{
				// A block size of zero hashes everything as one block; otherwise, for example, a
				// length of 10000 with block size 4096 gives blocks of 4096, 4096 and 1808 bytes.
				var toRead = (blockSize == 0) ? remainingLength : Math.Min((uint)blockSize, remainingLength);

				ulong read;
				read = GetChecksum(file, toRead, hashAlgId, out hash);

				if (read > 0)
				{
					// A single block returns its hash unchanged; the list is created only when a
					// second block arrives, and the first hash is added before it to keep block
					// order.
					if (firstHash == null)
						firstHash = hash;
					else
					{
						if (!hashes.IsInitialized)
						{
							hashes = CollectionFactory.CreateList<byte[]>(8);
							hashes.AddItem(firstHash);
						}
						hashes.AddItem(hash);
					}
					remainingLength -= read;
				}
				// A short block means the source ended, so stopping here avoids hashing an empty
				// trailing block.
				if (read == 0 || (remainingLength == 0 || read < toRead))
					break;
			}
			while (true);

			// Empty input gives an empty array, not the hash of zero bytes.
			if (!hashes.IsInitialized)
				return firstHash != null ? firstHash : EmptyArrays.ylp;
			else
			{
				// Every block hash uses the same algorithm, so all have the size of the first one.
				int hashSize = hashes[0].Length;
				var concat = new byte[hashes.Count * hashSize];
				for (int i = 0; i < hashes.Count; i++)
					Array.Copy(hashes[i], 0, concat, i * hashSize, hashSize);
				hashes.Release();
				return concat;
			}
		}
	}
}
