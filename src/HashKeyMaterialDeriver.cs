using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Key derivation from a raw shared secret Z, computed by the platform's hashes and HMAC:
/// "HASH" is H(prepend | Z | append), "HMAC" is HMAC(key, prepend | Z | append), "TLS_PRF" is the
/// TLS PRF of a 48-byte master secret and "TRUNCATE" is Z itself.
/// </summary>
internal class HashKeyMaterialDeriver : KeyMaterialDeriver
{
	private byte[] _sharedSecret;
	private readonly HashingAlgorithmId _defaultHashAlgorithm;

	public HashKeyMaterialDeriver(byte[] sharedSecret, HashingAlgorithmId defaultHashAlgorithm)
	{
		if (sharedSecret == null)
			throw new ArgumentNullException(nameof(sharedSecret));
		_sharedSecret = sharedSecret;
		_defaultHashAlgorithm = defaultHashAlgorithm;
	}

	public override byte[] DeriveKeyMaterial(KeyDerivationParameters parameters)
	{
		if (parameters == null)
			throw new ArgumentNullException(nameof(parameters));
		if (_sharedSecret == null)
			throw new ObjectDisposedException(GetType().Name);

		HashingAlgorithmId hashAlgorithm = parameters.HashAlgorithm != 0 ? parameters.HashAlgorithm : _defaultHashAlgorithm;
		switch (parameters.Algorithm)
		{
			case null:
			case "HASH":
				using (var hash = IncrementalHash.CreateHash(HashingAlgorithm.GetName(hashAlgorithm)))
				{
					AppendSecret(hash, parameters);
					return hash.GetHashAndReset();
				}
			case "HMAC":
				using (var hmac = IncrementalHash.CreateHMAC(HashingAlgorithm.GetName(hashAlgorithm), parameters.HmacKey ?? Array.Empty<byte>()))
				{
					AppendSecret(hmac, parameters);
					return hmac.GetHashAndReset();
				}
			case "TLS_PRF":
				return TlsPrf(_sharedSecret, parameters.Label ?? Array.Empty<byte>(), parameters.Seed ?? Array.Empty<byte>(), parameters.HashAlgorithm, 48);
			case "TRUNCATE":
				return (byte[])_sharedSecret.Clone();
			default:
				throw new NotSupportedException("Key derivation function not supported.");
		}
	}

	private void AppendSecret(IncrementalHash hash, KeyDerivationParameters parameters)
	{
		if (parameters.SecretPrepend != null)
			hash.AppendData(parameters.SecretPrepend);
		hash.AppendData(_sharedSecret);
		if (parameters.SecretAppend != null)
			hash.AppendData(parameters.SecretAppend);
	}

	/// <summary>
	/// TLS 1.2 PRF is P_hash(secret, label | seed) with the given hash; with no hash (TLS 1.0 and
	/// 1.1) it is P_MD5 over the first half of the secret XOR P_SHA1 over the second half.
	/// </summary>
	internal static byte[] TlsPrf(byte[] secret, byte[] label, byte[] seed, HashingAlgorithmId hashAlgorithm, int length)
	{
		byte[] labelSeed = new byte[label.Length + seed.Length];
		Buffer.BlockCopy(label, 0, labelSeed, 0, label.Length);
		Buffer.BlockCopy(seed, 0, labelSeed, label.Length, seed.Length);

		if (hashAlgorithm != 0)
			return PHash(HashingAlgorithm.GetName(hashAlgorithm), secret, labelSeed, length);

		int half = (secret.Length + 1) / 2;
		byte[] s1 = new byte[half];
		byte[] s2 = new byte[half];
		Buffer.BlockCopy(secret, 0, s1, 0, half);
		Buffer.BlockCopy(secret, secret.Length - half, s2, 0, half);
		byte[] md5 = PHash(HashAlgorithmName.MD5, s1, labelSeed, length);
		byte[] sha1 = PHash(HashAlgorithmName.SHA1, s2, labelSeed, length);
		for (int i = 0; i < length; i++)
			md5[i] ^= sha1[i];
		return md5;
	}

	private static byte[] PHash(HashAlgorithmName name, byte[] secret, byte[] seed, int length)
	{
		byte[] output = new byte[length];
		using (var hmac = IncrementalHash.CreateHMAC(name, secret))
		{
			// A(1) = HMAC(secret, seed), A(i) = HMAC(secret, A(i-1)); each block is HMAC(secret, A(i) | seed).
			hmac.AppendData(seed);
			byte[] a = hmac.GetHashAndReset();
			int offset = 0;
			while (offset < length)
			{
				hmac.AppendData(a);
				hmac.AppendData(seed);
				byte[] block = hmac.GetHashAndReset();
				int count = Math.Min(block.Length, length - offset);
				Buffer.BlockCopy(block, 0, output, offset, count);
				offset += count;
				hmac.AppendData(a);
				a = hmac.GetHashAndReset();
			}
		}
		return output;
	}

	internal override void Dispose(bool disposing)
	{
		if (_sharedSecret != null)
		{
			Array.Clear(_sharedSecret, 0, _sharedSecret.Length);
			_sharedSecret = null;
		}
		base.Dispose(disposing);
	}
}
