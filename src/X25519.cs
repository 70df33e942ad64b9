using System;
using System.Security.Cryptography;

/// <summary>
/// X25519 key forms. A private key is the 32-byte scalar, or the same wrapped in the OCTET STRING
/// of a PKCS#8 CurvePrivateKey (04 20 followed by the scalar); a public key is the 32-byte
/// u-coordinate, which is also the content of its X.509 SubjectPublicKeyInfo BIT STRING.
/// </summary>
internal sealed class X25519
{
	public const int KeySize = 32;

	private readonly byte[] _publicKey;

	public X25519(byte[] publicKey)
	{
		if (publicKey == null || publicKey.Length != KeySize)
			throw new CryptographicException("Invalid X25519 public key.");
		_publicKey = (byte[])publicKey.Clone();
	}

	/// <summary>
	/// The public key as the X.509 key bytes (the BIT STRING content of SubjectPublicKeyInfo).
	/// </summary>
	public byte[] GetX509Key() => (byte[])_publicKey.Clone();

	/// <summary>
	/// The raw 32-byte private key of either form.
	/// </summary>
	public static PrivateKey Private(byte[] privateKey)
	{
		if (privateKey == null)
			throw new CryptographicException("Private key is missing.");
		if (privateKey.Length == KeySize + 2 && privateKey[0] == 0x04 && privateKey[1] == KeySize)
			return new PrivateKey(new ReadOnlySpan<byte>(privateKey, 2, KeySize).ToArray());
		if (privateKey.Length != KeySize)
			throw new CryptographicException("Invalid X25519 private key.");
		return new PrivateKey((byte[])privateKey.Clone());
	}

	public readonly struct PrivateKey
	{
		public readonly byte[] rawKey;

		public PrivateKey(byte[] key)
		{
			rawKey = key;
		}
	}
}
