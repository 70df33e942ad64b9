/*
 * Derives a 48-byte TLS master secret in one of two ways. The legacy deriver runs the PRF over the
 * raw secret it holds, and the other passes the label, seed, version and hash choice to a
 * key-material deriver. Callers choose the plain or extended label and dispose the deriver
 * afterwards.
 */
using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal abstract class MasterSecretDeriver : IDisposable
{
	public const string MasterSecretLabel = "master secret";
	public const string ExtendedMasterSecretLabel = "extended master secret";

	public abstract byte[] GetMasterSecret(TlsProtocolVersion protocol, string label, SignatureHashAlgorithm alg, byte[] seed);

	public abstract void Dispose();

	protected MasterSecretDeriver()
	{
	}
}

internal class LegacyMasterSecretDeriver : MasterSecretDeriver
{
	private readonly byte[] secret;

	public byte[] Secret
	{
		get { return this.secret; }
	}

	public LegacyMasterSecretDeriver(byte[] secret)
	{
		this.secret = secret;
	}

	public override byte[] GetMasterSecret(TlsProtocolVersion protocol, string label, SignatureHashAlgorithm alg, byte[] seed)
	{
		// Versions before TLS 1.2 use the combined MD5/SHA-1 PRF whatever hash the caller passed.
		if (protocol < TlsProtocolVersion.Tls12)
		{
			alg = SignatureHashAlgorithm.MD5SHA1;
		}

		TlsPrfDeriveBytes prf = new TlsPrfDeriveBytes(alg, this.secret, label, seed);
		try
		{
			return prf.GetBytes(48);
		}
		finally
		{
			prf.Reset();
		}
	}

	public override void Dispose()
	{
		// Zeroes the held array in place, so the array returned by Secret reads as all zeros
		// afterwards.
		Array.Clear(this.secret, 0, this.secret.Length);
	}
}

internal class Tls12MasterSecretDeriver : MasterSecretDeriver
{
	private readonly KeyMaterialDeriver deriver;

	public Tls12MasterSecretDeriver(KeyMaterialDeriver deriver)
	{
		this.deriver = deriver;
	}

	public override byte[] GetMasterSecret(TlsProtocolVersion protocol, string label, SignatureHashAlgorithm alg, byte[] seed)
	{
		KeyDerivationParameters parameters = new KeyDerivationParameters();
		parameters.Algorithm = "TLS_PRF";
		parameters.ProtocolVersion = (int)protocol;
		parameters.Seed = seed;
		parameters.Label = TextEncodings.Ascii.GetBytes(label);

		// Below TLS 1.2 the parameters carry no hash algorithm, so alg is ignored.
		if (protocol >= TlsProtocolVersion.Tls12)
		{
			parameters.HashAlgorithm = Algorithms.GetHashAlgorithmId(alg.ToString());
		}

		return this.deriver.DeriveKeyMaterial(parameters);
	}

	public override void Dispose()
	{
		// Disposing this object also disposes the wrapped deriver.
		this.deriver.Dispose();
	}
}
