/*
 * Serves random bytes from a shared 1024-byte pool that a single generator refills under a lock.
 * It also counts the bytes that remain after the leading zeros, and compares two arrays element by
 * element.
 */
using System;
using System.Security.Cryptography;

internal static class BufferHelper
{
	public static void FillRandomBytes(byte[] buffer, int offset, int count)
	{
		// Locking on the generator serializes all callers, so two threads never update pool and
		// remaining at the same time.
		lock (RandomState.generator)
		{
			while (count > 0)
			{
				if (RandomState.remaining == 0)
				{
					RandomState.generator.GetBytes(RandomState.pool);
					RandomState.remaining = 1024;
				}

				// Each pass takes at most what the pool still holds. For example, count 1500 with
				// remaining 100 copies 100 bytes, refills, copies 1024, refills, copies 376, and
				// leaves remaining at 648.
				int chunk = count;
				if (chunk > RandomState.remaining)
				{
					chunk = RandomState.remaining;
				}

				// The unused bytes sit at the pool's end, so 1024 - remaining is the first byte
				// not yet handed out.
				Array.Copy(RandomState.pool, 1024 - RandomState.remaining, buffer, offset, chunk);
				count -= chunk;
				offset += chunk;
				RandomState.remaining -= chunk;
			}
		}
	}

	public static int GetNullTerminatedLength(byte[] data)
	{
		if (data == null)
		{
			return 0;
		}

		// Subtracts one for each leading zero byte and stops at the first non-zero byte. So
		// {0,0,5,0} gives 2, and all-zero or null input gives 0.
		int length = data.Length;
		for (int i = 0; i < data.Length; i++)
		{
			if (data[i] != 0)
			{
				break;
			}
			length--;
		}
		return length;
	}

	public static bool ByteArraysEqual(byte[] first, byte[] second)
	{
		// Null on either side, even on both sides, counts as unequal.
		if (first == null || second == null)
		{
			return false;
		}

		if (first.Length != second.Length)
		{
			return false;
		}

		for (int i = 0; i < first.Length; i++)
		{
			if (first[i] != second[i])
			{
				return false;
			}
		}
		return true;
	}

	private static class RandomState
	{
		public static RandomNumberGenerator generator;
		public static byte[] pool;
		public static int remaining;

		static RandomState()
		{
			generator = CryptoSettings.CreateRandomNumberGenerator();
			pool = new byte[1024];
			remaining = 0;
		}
	}
}
