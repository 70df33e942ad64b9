/*
 * Base for asymmetric keys that sign hashes and decrypt. Subclasses supply the operations and
 * Free, while Dispose and the finalizer both go through DisposeCore, so once Free has succeeded it
 * is not called again.
 */
using System;
using System.Security.Cryptography;

internal abstract class AsymmetricKeyBase : IDisposable
{
	private bool _disposed;

	public abstract AsymmetricPrivateKey GetPrivateKey(bool silent);

	public abstract CspParameters GetProviderInfo();

	public abstract bool IsSupported(SignVerifyParameters signVerifyParameters);

	public abstract byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters);

	public abstract bool IsSupported(PaddingInfo paddingInfo);

	public abstract byte[] Decrypt(byte[] rgb, PaddingInfo paddingInfo);

	protected abstract void Free(bool disposing);

	protected void ThrowIfDisposed()
	{
		if (_disposed)
		{
			throw new CryptographicException("Key has been disposed.");
		}
	}

	~AsymmetricKeyBase()
	{
		DisposeCore(disposing: false);
	}

	public void Dispose()
	{
		DisposeCore(disposing: true);
		GC.SuppressFinalize(this);
	}

	private void DisposeCore(bool disposing)
	{
		if (!_disposed)
		{
			Free(disposing);
			// This flag is set only after Free returns, so if Free throws, a later Dispose calls
			// it again.
			_disposed = true;
		}
	}
}
