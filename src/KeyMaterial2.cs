using System;

using Rebex.Security.Cryptography;


/// <summary>
/// The key pair (private key, public key).
/// </summary>
internal class KeyMaterial2 : IDisposable
{
	#region private fields

	/// <summary>
	/// The private key.
	/// </summary>
	[SensitiveData]
	private Optional<AsymmetricKeyAlgorithm> _privateKey;

	/// <summary>
	/// The public key.
	/// </summary>
	[SensitiveData]
	private ByteSegment<byte> _publicKey;

	/// <summary>
	/// The asymmetric key identifier.
	/// </summary>
	private readonly AsymmetricKeyAlgorithmId _asymmetricKeyAlgorithmId;

	/// <summary>
	/// Indicates whether the instance was disposed.
	/// </summary>
	private bool _disposed;
	#endregion


	/// <summary>
	/// Initializes a new instance of the <see cref="KeyMaterial2"/> class.
	/// </summary>
	/// <param name="asymmetricKeyAlgorithmId">The asymmetric key algorithm identifier.</param>
	/// <param name="privateKey">The private key.</param>
	/// <param name="publicKey">The public key.</param>
	/// <exception cref="ArgumentNullException"><paramref name="publicKey"/> is null or empty array.</exception>
	public KeyMaterial2(AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId, Optional<AsymmetricKeyAlgorithm> privateKey, ByteSegment<byte> publicKey)
	{
		// This check runs before any field is assigned, so a failed call leaves no partly built
		// instance.
		if (publicKey.otz) throw new ArgumentNullException(nameof(publicKey));
		_asymmetricKeyAlgorithmId = asymmetricKeyAlgorithmId;
		_publicKey = publicKey;
		// An empty Optional means a public-only key with nothing to dispose.
		_privateKey = privateKey;
		_disposed = false;
	}

	#region properties

	/// <summary>
	/// Gets the public key algorithm.
	/// </summary>
	public AsymmetricKeyAlgorithmId AsymmetricKeyAlgorithmId => _asymmetricKeyAlgorithmId;

	/// <summary>
	/// Gets the private key.
	/// </summary>
	public Optional<AsymmetricKeyAlgorithm> PrivateKey
	{
		get
		{
			EnsureNotDisposed();
			return _privateKey;
		}
	}

	/// <summary>
	/// Gets the public key array.
	/// </summary>
	public ByteSegment<byte> PublicKey
	{
		get
		{
			EnsureNotDisposed();
			return _publicKey;
		}
	}
	#endregion

	#region IDisposable implementation


	/// <summary>
	/// Releases unmanaged and - optionally - managed resources.
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing) return;

		// The property is read while the disposed flag is still false, so its guard passes during
		// disposal.
		var prvKey = PrivateKey;
		// the PrivateKey property if has value, get it and call Dispose of it.
		prvKey.jsv(o => o.Dispose(), () => { });
	}

	/// <summary>
	/// Releases unmanaged and managed resources.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;

		// The flag is set after disposal, so a call that throws can be retried.
		Dispose(true);
		_disposed = true;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (_disposed) ExceptionHelper2.ThrowDisposed(typeof(KeyMaterial2));
	}
	#endregion
}
