using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// X25519 key agreement (RFC 7748) and Ed25519 signatures (RFC 8032), which the platform's
	/// System.Security.Cryptography does not offer; hashing is the platform's SHA-512. The
	/// arithmetic uses <see cref="BigInteger"/> and is not constant-time.
	/// </summary>
	internal static class Curve25519
	{
		private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
		private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
		private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
		private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);
		private static readonly Point BasePoint = CreateBasePoint();

		public static byte[] X25519PublicKey(byte[] privateKey) => X25519(privateKey, BasePointU());

		/// <summary>
		/// The X25519 function of a 32-byte scalar and a 32-byte u-coordinate.
		/// </summary>
		public static byte[] X25519(byte[] scalar, byte[] u)
		{
			if (scalar == null || scalar.Length != 32)
				throw new CryptographicException("Invalid X25519 private key.");
			if (u == null || u.Length != 32)
				throw new CryptographicException("Invalid X25519 public key.");

			byte[] k = (byte[])scalar.Clone();
			k[0] &= 248;
			k[31] &= 127;
			k[31] |= 64;
			BigInteger kn = FromLittleEndian(k);
			Array.Clear(k, 0, k.Length);

			byte[] uBytes = (byte[])u.Clone();
			uBytes[31] &= 127;
			BigInteger x1 = Mod(FromLittleEndian(uBytes));

			BigInteger x2 = BigInteger.One, z2 = BigInteger.Zero, x3 = x1, z3 = BigInteger.One;
			bool swap = false;
			for (int t = 254; t >= 0; t--)
			{
				bool kt = !(kn >> t).IsEven;
				if (swap ^ kt)
				{
					(x2, x3) = (x3, x2);
					(z2, z3) = (z3, z2);
				}
				swap = kt;

				BigInteger a = Mod(x2 + z2);
				BigInteger aa = Mod(a * a);
				BigInteger b = Mod(x2 - z2);
				BigInteger bb = Mod(b * b);
				BigInteger e = Mod(aa - bb);
				BigInteger c = Mod(x3 + z3);
				BigInteger d = Mod(x3 - z3);
				BigInteger da = Mod(d * a);
				BigInteger cb = Mod(c * b);
				x3 = Mod(BigInteger.Pow(da + cb, 2));
				z3 = Mod(x1 * BigInteger.Pow(da - cb, 2));
				x2 = Mod(aa * bb);
				z2 = Mod(e * (aa + 121665 * e));
			}
			if (swap)
			{
				(x2, x3) = (x3, x2);
				(z2, z3) = (z3, z2);
			}
			return ToLittleEndian(Mod(x2 * Inverse(z2)), 32);
		}

		public static byte[] Ed25519PublicKey(byte[] seed)
		{
			BigInteger a = GetSecretScalar(seed, out _);
			return Encode(Multiply(BasePoint, a));
		}

		public static byte[] Ed25519Sign(byte[] seed, byte[] publicKey, byte[] message)
		{
			BigInteger a = GetSecretScalar(seed, out byte[] prefix);
			BigInteger r = Mod(FromLittleEndian(Sha512(prefix, message)), L);
			byte[] encodedR = Encode(Multiply(BasePoint, r));
			BigInteger k = Mod(FromLittleEndian(Sha512(encodedR, publicKey, message)), L);
			BigInteger s = Mod(r + k * a, L);

			byte[] signature = new byte[64];
			encodedR.CopyTo(signature, 0);
			ToLittleEndian(s, 32).CopyTo(signature, 32);
			return signature;
		}

		public static bool Ed25519Verify(byte[] publicKey, byte[] message, byte[] signature)
		{
			if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64)
				return false;

			byte[] encodedR = signature.AsSpan(0, 32).ToArray();
			BigInteger s = FromLittleEndian(signature.AsSpan(32, 32).ToArray());
			if (s >= L)
				return false;
			if (!TryDecode(publicKey, out Point a) || !TryDecode(encodedR, out Point r))
				return false;

			BigInteger k = Mod(FromLittleEndian(Sha512(encodedR, publicKey, message)), L);
			byte[] left = Encode(Multiply(BasePoint, s));
			byte[] right = Encode(Add(r, Multiply(a, k)));
			return CryptographicOperations.FixedTimeEquals(left, right);
		}

		private static BigInteger GetSecretScalar(byte[] seed, out byte[] prefix)
		{
			if (seed == null || seed.Length != 32)
				throw new CryptographicException("Invalid Ed25519 private key.");
			byte[] h = SHA512.HashData(seed);
			byte[] scalar = h.AsSpan(0, 32).ToArray();
			scalar[0] &= 248;
			scalar[31] &= 127;
			scalar[31] |= 64;
			prefix = h.AsSpan(32, 32).ToArray();
			return FromLittleEndian(scalar);
		}

		private static byte[] Sha512(params byte[][] parts)
		{
			using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512))
			{
				foreach (byte[] part in parts)
					hash.AppendData(part);
				return hash.GetHashAndReset();
			}
		}

		private readonly struct Point
		{
			public readonly BigInteger X, Y, Z, T;

			public Point(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
			{
				X = x;
				Y = y;
				Z = z;
				T = t;
			}
		}

		private static Point CreateBasePoint()
		{
			BigInteger y = Mod(4 * Inverse(5));
			BigInteger x = RecoverX(y, false);
			return new Point(x, y, BigInteger.One, Mod(x * y));
		}

		private static Point Add(Point p, Point q)
		{
			BigInteger a = Mod((p.Y - p.X) * (q.Y - q.X));
			BigInteger b = Mod((p.Y + p.X) * (q.Y + q.X));
			BigInteger c = Mod(p.T * 2 * D * q.T);
			BigInteger d = Mod(p.Z * 2 * q.Z);
			BigInteger e = b - a, f = d - c, g = d + c, h = b + a;
			return new Point(Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
		}

		private static Point Multiply(Point p, BigInteger scalar)
		{
			Point result = new Point(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
			Point addend = p;
			while (scalar > 0)
			{
				if (!scalar.IsEven)
					result = Add(result, addend);
				addend = Add(addend, addend);
				scalar >>= 1;
			}
			return result;
		}

		private static byte[] Encode(Point p)
		{
			BigInteger zInv = Inverse(p.Z);
			BigInteger x = Mod(p.X * zInv);
			BigInteger y = Mod(p.Y * zInv);
			byte[] result = ToLittleEndian(y, 32);
			if (!x.IsEven)
				result[31] |= 0x80;
			return result;
		}

		private static bool TryDecode(byte[] encoded, out Point point)
		{
			point = default(Point);
			byte[] bytes = (byte[])encoded.Clone();
			bool sign = (bytes[31] & 0x80) != 0;
			bytes[31] &= 0x7F;
			BigInteger y = FromLittleEndian(bytes);
			if (y >= P)
				return false;
			BigInteger x;
			try
			{
				x = RecoverX(y, sign);
			}
			catch (CryptographicException)
			{
				return false;
			}
			point = new Point(x, y, BigInteger.One, Mod(x * y));
			return true;
		}

		private static BigInteger RecoverX(BigInteger y, bool sign)
		{
			BigInteger x2 = Mod((y * y - 1) * Inverse(D * y * y + 1));
			if (x2.IsZero)
			{
				if (sign)
					throw new CryptographicException("Invalid point.");
				return BigInteger.Zero;
			}
			BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
			if (Mod(x * x - x2) != 0)
				x = Mod(x * SqrtMinusOne);
			if (Mod(x * x - x2) != 0)
				throw new CryptographicException("Invalid point.");
			if (!x.IsEven != sign)
				x = P - x;
			return x;
		}

		private static byte[] BasePointU()
		{
			byte[] u = new byte[32];
			u[0] = 9;
			return u;
		}

		private static BigInteger Mod(BigInteger value) => Mod(value, P);

		private static BigInteger Mod(BigInteger value, BigInteger modulus)
		{
			BigInteger result = BigInteger.Remainder(value, modulus);
			return result.Sign < 0 ? result + modulus : result;
		}

		private static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

		private static BigInteger FromLittleEndian(byte[] bytes) => new BigInteger(bytes, true, false);

		private static byte[] ToLittleEndian(BigInteger value, int length)
		{
			byte[] bytes = value.ToByteArray(true, false);
			byte[] result = new byte[length];
			Array.Copy(bytes, result, Math.Min(bytes.Length, length));
			return result;
		}
	}
}
