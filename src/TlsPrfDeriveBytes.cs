using System;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// The TLS pseudo-random function: PRF(secret, label, seed). With MD5SHA1 it is the TLS 1.0/1.1 PRF
/// (P_MD5 over the first half of the secret XOR P_SHA1 over the second half, RFC 2246 5); with any
/// other hash it is the TLS 1.2 PRF, P_hash over the whole secret (RFC 5246 5).
/// </summary>
internal class TlsPrfDeriveBytes : DeriveBytes
{
	private readonly SignatureHashAlgorithm _alg;
	private readonly byte[] _secret;
	private readonly byte[] _labelSeed;
	private int _consumed;

	public TlsPrfDeriveBytes(SignatureHashAlgorithm alg, byte[] secret, string label, byte[] seed)
	{
		_alg = alg;
		_secret = secret;
		byte[] labelBytes = Encoding.ASCII.GetBytes(label);
		_labelSeed = new byte[labelBytes.Length + seed.Length];
		Buffer.BlockCopy(labelBytes, 0, _labelSeed, 0, labelBytes.Length);
		Buffer.BlockCopy(seed, 0, _labelSeed, labelBytes.Length, seed.Length);
	}

	public override void Reset()
	{
		_consumed = 0;
	}

	public override byte[] GetBytes(int count)
	{
		byte[] all = Compute(_consumed + count);
		byte[] result = new byte[count];
		Buffer.BlockCopy(all, _consumed, result, 0, count);
		_consumed += count;
		return result;
	}

	private byte[] Compute(int length)
	{
		if (_alg != SignatureHashAlgorithm.MD5SHA1)
			return PHash(GetHashName(_alg), _secret, 0, _secret.Length, _labelSeed, length);

		// The two halves overlap by one byte when the secret has an odd length.
		int half = (_secret.Length + 1) / 2;
		byte[] md5 = PHash(HashAlgorithmName.MD5, _secret, 0, half, _labelSeed, length);
		byte[] sha1 = PHash(HashAlgorithmName.SHA1, _secret, _secret.Length - half, half, _labelSeed, length);
		for (int i = 0; i < length; i++)
			md5[i] ^= sha1[i];
		return md5;
	}

	internal static HashAlgorithmName GetHashName(SignatureHashAlgorithm alg)
	{
		switch (alg)
		{
			case SignatureHashAlgorithm.MD5: return HashAlgorithmName.MD5;
			case SignatureHashAlgorithm.SHA1: return HashAlgorithmName.SHA1;
			case SignatureHashAlgorithm.SHA384: return HashAlgorithmName.SHA384;
			case SignatureHashAlgorithm.SHA512: return HashAlgorithmName.SHA512;
			default: return HashAlgorithmName.SHA256;
		}
	}

	private static byte[] PHash(HashAlgorithmName hash, byte[] secret, int offset, int count, byte[] labelSeed, int length)
	{
		byte[] key = new byte[count];
		Buffer.BlockCopy(secret, offset, key, 0, count);
		// P_hash is the code's own HMAC PRF: A(i) = HMAC(secret, A(i-1)); block i = HMAC(secret, A(i) + label + seed).
		HmacPrfDeriveBytes prf = new HmacPrfDeriveBytes(GetHashingAlgorithmId(hash), key, labelSeed);
		try
		{
			return prf.GetBytes(length);
		}
		finally
		{
			prf.ReleaseTransform();
		}
	}

	private static HashingAlgorithmId GetHashingAlgorithmId(HashAlgorithmName hash)
	{
		if (hash == HashAlgorithmName.MD5) return HashingAlgorithmId.MD5;
		if (hash == HashAlgorithmName.SHA1) return HashingAlgorithmId.SHA1;
		if (hash == HashAlgorithmName.SHA384) return HashingAlgorithmId.SHA384;
		if (hash == HashAlgorithmName.SHA512) return HashingAlgorithmId.SHA512;
		return HashingAlgorithmId.SHA256;
	}
}
