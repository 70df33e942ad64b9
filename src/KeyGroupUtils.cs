using System;
using System.Collections.Concurrent;
using System.Numerics;

/// <summary>
/// The finite-field Diffie-Hellman groups of RFC 7919 (ffdhe2048 to ffdhe8192): generator 2 and
/// the safe prime p = 2^b - 2^(b-64) + (floor(2^(b-130) * e) + X) * 2^64 - 1 of the RFC.
/// </summary>
internal static class KeyGroupUtils
{
	private static readonly ConcurrentDictionary<NamedGroup2, byte[]> _primes = new ConcurrentDictionary<NamedGroup2, byte[]>();

	/// <summary>
	/// True for the finite-field groups.
	/// </summary>
	public static bool bcm(NamedGroup2 group)
	{
		switch (group)
		{
			case NamedGroup2.ffdhe2048:
			case NamedGroup2.ffdhe3072:
			case NamedGroup2.ffdhe4096:
			case NamedGroup2.ffdhe6144:
			case NamedGroup2.ffdhe8192:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Prime (blt) and generator (blu) of a finite-field group, for generating a key of it.
	/// </summary>
	public static KeyMaterial bcn(NamedGroup2 group) => GetKeyMaterial(group);

	public static KeyMaterial GetKeyMaterial(NamedGroup2 group)
	{
		return new KeyMaterial { blt = (byte[])GetPrime(group).Clone(), blu = new byte[] { 2 } };
	}

	/// <summary>
	/// Checks a peer's public value: as long as the prime and 1 &lt; y &lt; p - 1 (RFC 7919, 5.1).
	/// </summary>
	public static bool bco(NamedGroup2 group, ByteSegment<byte> key)
	{
		byte[] prime = GetPrime(group);
		if (key.Count != prime.Length)
			return false;
		BigInteger p = new BigInteger(prime, true, true);
		BigInteger y = new BigInteger(key.ToArray(), true, true);
		return y > BigInteger.One && y < p - BigInteger.One;
	}

	private static byte[] GetPrime(NamedGroup2 group)
	{
		return _primes.GetOrAdd(group, g =>
		{
			int bits;
			long x;
			switch (g)
			{
				case NamedGroup2.ffdhe2048: bits = 2048; x = 560316; break;
				case NamedGroup2.ffdhe3072: bits = 3072; x = 2625351; break;
				case NamedGroup2.ffdhe4096: bits = 4096; x = 5736041; break;
				case NamedGroup2.ffdhe6144: bits = 6144; x = 15705020; break;
				case NamedGroup2.ffdhe8192: bits = 8192; x = 10965728; break;
				default: throw new ArgumentException("Not a finite-field Diffie-Hellman group.", nameof(group));
			}
			BigInteger p = (BigInteger.One << bits) - (BigInteger.One << (bits - 64)) + ((FloorTimesE(bits - 130) + x) << 64) - 1;
			return p.ToByteArray(true, true);
		});
	}

	/// <summary>
	/// floor(2^bits * e), summing 2^bits / k! with 64 guard bits.
	/// </summary>
	private static BigInteger FloorTimesE(int bits)
	{
		const int guard = 64;
		BigInteger term = BigInteger.One << (bits + guard);
		BigInteger sum = BigInteger.Zero;
		for (int k = 1; !term.IsZero; k++)
		{
			sum += term;
			term /= k;
		}
		return sum >> guard;
	}
}
