using System;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// The TLS pseudo-random function as a byte stream: P_hash of the given hash (TLS 1.2), or with
/// MD5SHA1 the XOR of P_MD5 and P_SHA1 over the two halves of the secret (TLS 1.0 and 1.1).
/// Successive GetBytes calls continue the stream; Reset starts it over.
/// </summary>
internal class TlsPrfDeriveBytes : DeriveBytes
{
	private readonly HashingAlgorithmId _hashAlgorithm;
	private byte[] _secret;
	private readonly byte[] _label;
	private readonly byte[] _seed;
	private int _position;

	public TlsPrfDeriveBytes(SignatureHashAlgorithm alg, byte[] secret, string label, byte[] seed)
	{
		if (secret == null)
			throw new ArgumentNullException(nameof(secret));
		if (label == null)
			throw new ArgumentNullException(nameof(label));
		if (seed == null)
			throw new ArgumentNullException(nameof(seed));

		if (alg == SignatureHashAlgorithm.MD5SHA1)
			_hashAlgorithm = 0;
		else if (!Enum.TryParse(alg.ToString(), out _hashAlgorithm) || !HashingAlgorithm.IsSupported(_hashAlgorithm))
			throw new CryptographicException("Unsupported PRF hash algorithm (" + alg + ").");

		_secret = (byte[])secret.Clone();
		_label = Encoding.ASCII.GetBytes(label);
		_seed = (byte[])seed.Clone();
	}

	public override byte[] GetBytes(int cb)
	{
		if (cb < 0)
			throw new ArgumentOutOfRangeException(nameof(cb));
		if (_secret == null)
			throw new ObjectDisposedException(GetType().Name);

		byte[] stream = HashKeyMaterialDeriver.TlsPrf(_secret, _label, _seed, _hashAlgorithm, _position + cb);
		byte[] result = new byte[cb];
		Buffer.BlockCopy(stream, _position, result, 0, cb);
		Array.Clear(stream, 0, stream.Length);
		_position += cb;
		return result;
	}

	public override void Reset()
	{
		_position = 0;
	}

	protected override void Dispose(bool disposing)
	{
		if (_secret != null)
		{
			Array.Clear(_secret, 0, _secret.Length);
			_secret = null;
		}
		base.Dispose(disposing);
	}
}
