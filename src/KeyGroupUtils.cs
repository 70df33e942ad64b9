using System;
using System.Collections.Concurrent;
using System.Numerics;

using Rebex.Net.Tls13;

/// <summary>
/// The finite-field Diffie-Hellman groups of TLS (RFC 7919): their parameters and the check of a
/// peer's public value. Each prime is p = 2^b - 2^(b-64) + ([2^(b-130) * e] + X) * 2^64 - 1 with
/// generator 2, computed once per group.
/// </summary>
internal static class KeyGroupUtils
{
	private static readonly ConcurrentDictionary<NamedGroup2, byte[]> Primes = new ConcurrentDictionary<NamedGroup2, byte[]>();

	/// <summary>
	/// Whether the group is a finite-field (ffdhe) group.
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
	/// The group's prime (blt) and generator (blu), from which a new key of the group is made.
	/// </summary>
	public static KeyMaterial bcn(NamedGroup2 group)
	{
		return new KeyMaterial
		{
			blt = (byte[])GetPrime(group).Clone(),
			blu = new byte[] { 2 },
		};
	}

	public static KeyMaterial GetKeyMaterial(NamedGroup2 group) => bcn(group);

	/// <summary>
	/// Checks a peer's public value: it has the length of the prime and 1 &lt; y &lt; p - 1
	/// (RFC 7919, 5.1).
	/// </summary>
	public static bool bco(NamedGroup2 group, ByteSegment<byte> key)
	{
		byte[] prime = GetPrime(group);
		if (key.Length != prime.Length)
			return false;

		var y = new BigInteger(key.ToArray(), isUnsigned: true, isBigEndian: true);
		var p = new BigInteger(prime, isUnsigned: true, isBigEndian: true);
		return y > BigInteger.One && y < p - BigInteger.One;
	}

	private static byte[] GetPrime(NamedGroup2 group)
	{
		switch (group)
		{
			case NamedGroup2.ffdhe2048:
				return Primes.GetOrAdd(group, _ => ComputePrime(2048, 560316));
			case NamedGroup2.ffdhe3072:
				return Primes.GetOrAdd(group, _ => ComputePrime(3072, 2625351));
			case NamedGroup2.ffdhe4096:
				return Primes.GetOrAdd(group, _ => ComputePrime(4096, 5736041));
			case NamedGroup2.ffdhe6144:
				return Primes.GetOrAdd(group, _ => ComputePrime(6144, 15705020));
			case NamedGroup2.ffdhe8192:
				return Primes.GetOrAdd(group, _ => ComputePrime(8192, 10965728));
			default:
				throw new Tls13SemanticException(StringFormatter.Format("Not a finite-field group ({0}).", TlsHelpers.GetNamedGroupName(group)));
		}
	}

	private static byte[] ComputePrime(int bits, int adder)
	{
		BigInteger one = BigInteger.One;
		BigInteger p = (one << bits) - (one << (bits - 64)) + ((FloorPowerOfTwoTimesE(bits - 130) + adder) << 64) - one;
		return p.ToByteArray(isUnsigned: true, isBigEndian: true);
	}

	/// <summary>
	/// floor(2^n * e), with e summed as 1/k! over 64 guard bits.
	/// </summary>
	private static BigInteger FloorPowerOfTwoTimesE(int n)
	{
		const int guard = 64;
		BigInteger scaled = BigInteger.One << (n + guard);
		BigInteger sum = BigInteger.Zero;
		BigInteger term = scaled;
		for (int k = 1; !term.IsZero; k++)
		{
			sum += term;
			term /= k;
		}
		return sum >> guard;
	}
}
