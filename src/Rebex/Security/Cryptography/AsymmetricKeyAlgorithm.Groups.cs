using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	public partial class AsymmetricKeyAlgorithm
	{
		private static readonly ConcurrentDictionary<int, byte[]> _oakleyPrimes = new ConcurrentDictionary<int, byte[]>();

		/// <summary>
		/// Prime (blt) and generator 2 (blu) of an Oakley / MODP Diffie-Hellman group of RFC 2409
		/// and RFC 3526 (groups 1, 2, 14 to 18): p = 2^b - 2^(b-64) - 1 + 2^64 * (floor(2^(b-130) * pi) + X).
		/// </summary>
		public static KeyMaterial GetOakleyGroupParameters(int group)
		{
			byte[] prime = _oakleyPrimes.GetOrAdd(group, g =>
			{
				int bits;
				long x;
				switch (g)
				{
					case 1: bits = 768; x = 149686; break;
					case 2: bits = 1024; x = 129093; break;
					case 14: bits = 2048; x = 124476; break;
					case 15: bits = 3072; x = 1690314; break;
					case 16: bits = 4096; x = 240904; break;
					case 17: bits = 6144; x = 929484; break;
					case 18: bits = 8192; x = 4743158; break;
					default: throw new CryptographicException("Unsupported Diffie-Hellman group (" + g + ").");
				}
				BigInteger p = (BigInteger.One << bits) - (BigInteger.One << (bits - 64)) - 1 + ((FloorTimesPi(bits - 130) + x) << 64);
				return p.ToByteArray(true, true);
			});
			return new KeyMaterial { blt = (byte[])prime.Clone(), blu = new byte[] { 2 } };
		}

		/// <summary>
		/// floor(2^bits * pi) by Machin's formula, pi = 16 atan(1/5) - 4 atan(1/239), with 64 guard bits.
		/// </summary>
		private static BigInteger FloorTimesPi(int bits)
		{
			const int guard = 64;
			return (16 * ArcTanInverse(5, bits + guard) - 4 * ArcTanInverse(239, bits + guard)) >> guard;
		}

		/// <summary>
		/// 2^bits * atan(1/n) by its Taylor series.
		/// </summary>
		private static BigInteger ArcTanInverse(int n, int bits)
		{
			BigInteger power = (BigInteger.One << bits) / n;
			BigInteger nSquared = (BigInteger)n * n;
			BigInteger sum = power;
			int sign = -1;
			for (int k = 1; ; k++)
			{
				power /= nSquared;
				BigInteger term = power / (2 * k + 1);
				if (term.IsZero)
					return sum;
				sum += sign * term;
				sign = -sign;
			}
		}
	}
}
