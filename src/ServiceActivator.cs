/*
 * Converts RSA keys between the library's key objects and CNG key blobs. Reading goes through
 * ReadBlob, which decodes the little-endian header, checks the magic and slices the values with
 * Take; writing goes through WriteBlob, which emits the header and then the values with Put.
 * ExportPrivateKeyBlob always writes an RSA2 blob holding only the primes, so ReadBlob rebuilds D,
 * DP, DQ and InverseQ through CompletePrivateParameters and ModInverse when that blob is read
 * back.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

/// <summary>
/// Converts RSA keys to and from CNG key blobs (BCRYPT_RSAKEY_BLOB): a header of magic, bit
/// length and the byte counts of exponent, modulus and primes, then the values big-endian. A
/// public blob (RSA1) holds exponent and modulus, a private blob (RSA2) adds the primes, and a
/// full private blob (RSA3) adds the CRT exponents, the coefficient and the private exponent.
/// </summary>
internal class ServiceActivator : CngKeyConverter, ICertificateCodec, IPublicKeyCodec
{
	private const uint PublicMagic = 0x31415352; // "RSA1"
	private const uint PrivateMagic = 0x32415352; // "RSA2"
	private const uint FullPrivateMagic = 0x33415352; // "RSA3"
	/// <summary>
	/// The header is six 32-bit fields: magic, bit length, then the byte counts of exponent,
	/// modulus, prime 1 and prime 2.
	/// </summary>
	private const int HeaderSize = 24;

	public AsymmetricPrivateKey ParseKeyBlob(byte[] data)
	{
		RSAParameters parameters = ReadBlob(data, true);
		return new AsymmetricPrivateKey(parameters);
	}

	public byte[] ExportPrivateKeyBlob(AsymmetricPrivateKey key)
	{
		if (key == null)
			throw new ArgumentNullException("key");
		using (RSA rsa = RSA.Create())
		{
			// The key reaches the platform RSA as PKCS#8, and its exported parameters supply the
			// big-endian values the blob needs.
			rsa.ImportPkcs8PrivateKey(key.GetPrivateKeyInfo(), out _);
			return WriteBlob(rsa.ExportParameters(true), PrivateMagic);
		}
	}

	public PublicKeyInfo ImportPublicKey(byte[] data)
	{
		// Any valid magic is accepted here; with requirePrivate false, ReadBlob stops after the
		// modulus, so a private blob yields only its public part.
		RSAParameters parameters = ReadBlob(data, false);
		using (RSA rsa = RSA.Create())
		{
			rsa.ImportParameters(parameters);
			return new PublicKeyInfo(rsa.ExportSubjectPublicKeyInfo());
		}
	}

	public byte[] ExportPublicKeyBlob(PublicKeyInfo key)
	{
		if (key == null)
			throw new ArgumentNullException("key");
		return WriteBlob(key.ToRsaParameters(), PublicMagic);
	}

	private static RSAParameters ReadBlob(byte[] blob, bool requirePrivate)
	{
		if (blob == null)
			throw new ArgumentNullException("blob");
		if (blob.Length < HeaderSize)
			throw new CryptographicException("Invalid RSA key blob.");
		uint magic = ReadUInt32(blob, 0);
		// The bit length at offset 4 is not read; the sizes come only from the byte counts.
		int cbPublicExp = (int)ReadUInt32(blob, 8);
		int cbModulus = (int)ReadUInt32(blob, 12);
		int cbPrime1 = (int)ReadUInt32(blob, 16);
		int cbPrime2 = (int)ReadUInt32(blob, 20);
		bool isPrivate = magic == PrivateMagic || magic == FullPrivateMagic;
		// The first test rejects an unknown magic; the second rejects a public blob when a private
		// key is required.
		if ((magic != PublicMagic && !isPrivate) || (requirePrivate && !isPrivate))
			throw new CryptographicException("Invalid RSA key blob.");

		int offset = HeaderSize;
		RSAParameters parameters = new RSAParameters();
		parameters.Exponent = Take(blob, ref offset, cbPublicExp);
		parameters.Modulus = Take(blob, ref offset, cbModulus);
		if (!requirePrivate)
			return parameters;

		parameters.P = Take(blob, ref offset, cbPrime1);
		parameters.Q = Take(blob, ref offset, cbPrime2);
		// An RSA3 blob stores its extra values in the order DP, DQ, InverseQ, D, each sized by
		// prime 1, prime 2, prime 1 and modulus.
		if (magic == FullPrivateMagic)
		{
			parameters.DP = Take(blob, ref offset, cbPrime1);
			parameters.DQ = Take(blob, ref offset, cbPrime2);
			parameters.InverseQ = Take(blob, ref offset, cbPrime1);
			parameters.D = Take(blob, ref offset, cbModulus);
		}
		else
		{
			// A plain private blob carries only the primes; the rest is computed from them.
			CompletePrivateParameters(ref parameters, cbModulus, cbPrime1, cbPrime2);
		}
		return parameters;
	}

	private static void CompletePrivateParameters(ref RSAParameters parameters, int cbModulus, int cbPrime1, int cbPrime2)
	{
		BigInteger e = ToBig(parameters.Exponent);
		BigInteger p = ToBig(parameters.P);
		BigInteger q = ToBig(parameters.Q);
		// D is the inverse of e modulo (p-1)(q-1). For p=3, q=11, e=3: phi=20 and d=7, giving
		// DP=1, DQ=7 and InverseQ=2, the inverse of 11 mod 3.
		BigInteger phi = (p - 1) * (q - 1);
		BigInteger d = ModInverse(e, phi);
		parameters.D = FromBig(d, cbModulus);
		parameters.DP = FromBig(d % (p - 1), cbPrime1);
		parameters.DQ = FromBig(d % (q - 1), cbPrime2);
		parameters.InverseQ = FromBig(ModInverse(q, p), cbPrime1);
	}

	private static byte[] WriteBlob(RSAParameters parameters, uint magic)
	{
		// Any magic other than RSA1 writes the primes, but WriteBlob never writes CRT values or D,
		// so it suits RSA1 and RSA2 only.
		bool isPrivate = magic != PublicMagic;
		int cbModulus = parameters.Modulus.Length;
		int cbPrime1 = isPrivate ? parameters.P.Length : 0;
		int cbPrime2 = isPrivate ? parameters.Q.Length : 0;
		int length = HeaderSize + parameters.Exponent.Length + cbModulus + cbPrime1 + cbPrime2;
		byte[] blob = new byte[length];
		WriteUInt32(blob, 0, magic);
		// The bit length is taken from the modulus byte count, so a 256-byte modulus gives 2048.
		WriteUInt32(blob, 4, (uint)(cbModulus * 8));
		WriteUInt32(blob, 8, (uint)parameters.Exponent.Length);
		WriteUInt32(blob, 12, (uint)cbModulus);
		WriteUInt32(blob, 16, (uint)cbPrime1);
		WriteUInt32(blob, 20, (uint)cbPrime2);
		int offset = HeaderSize;
		Put(blob, ref offset, parameters.Exponent);
		Put(blob, ref offset, parameters.Modulus);
		if (isPrivate)
		{
			Put(blob, ref offset, parameters.P);
			Put(blob, ref offset, parameters.Q);
		}
		return blob;
	}

	private static byte[] Take(byte[] blob, ref int offset, int count)
	{
		// Comparing offset with blob.Length - count avoids int overflow in offset + count; a count
		// above int.MaxValue, cast to negative, is rejected too.
		if (count < 0 || offset > blob.Length - count)
			throw new CryptographicException("Invalid RSA key blob.");
		byte[] value = ByteArrayHelper.CopyRange(blob, offset, count);
		offset += count;
		return value;
	}

	private static void Put(byte[] blob, ref int offset, byte[] value)
	{
		Array.Copy(value, 0, blob, offset, value.Length);
		offset += value.Length;
	}

	private static BigInteger ToBig(byte[] value) => new BigInteger(value, isUnsigned: true, isBigEndian: true);

	private static byte[] FromBig(BigInteger value, int length)
	{
		return ByteArrayHelper.PadLeft(value.ToByteArray(isUnsigned: true, isBigEndian: true), length);
	}

	private static BigInteger ModInverse(BigInteger value, BigInteger modulus)
	{
		// Extended Euclid on (modulus, value). For value 3 and modulus 20, the quotients 6, 1 and
		// 2 leave r=1 and t=7.
		BigInteger t = 0, newT = 1, r = modulus, newR = value % modulus;
		while (newR != 0)
		{
			BigInteger quotient = r / newR;
			(t, newT) = (newT, t - quotient * newT);
			(r, newR) = (newR, r - quotient * newR);
		}
		// A final remainder other than 1 means value and modulus share a factor, so no inverse
		// exists and the blob is rejected.
		if (r != 1)
			throw new CryptographicException("Invalid RSA key blob.");
		// t can end negative, so one modulus is added to bring it into 0..modulus-1.
		return t < 0 ? t + modulus : t;
	}

	private static uint ReadUInt32(byte[] buffer, int offset)
	{
		// Header fields are little-endian, while the key values that follow are big-endian.
		return (uint)(buffer[offset] | buffer[offset + 1] << 8 | buffer[offset + 2] << 16 | buffer[offset + 3] << 24);
	}

	private static void WriteUInt32(byte[] buffer, int offset, uint value)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
	}
}
