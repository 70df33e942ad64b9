using System;

using Rebex.Security.Cryptography;


/// <summary>
/// The ephemeral key (key material and its named group).
/// </summary>
internal class EphemeralKey : IDisposable
{
	#region private fields

	/// <summary>
	/// The key material.
	/// </summary>
	private readonly KeyMaterial2 _key;

	/// <summary>
	/// The named group.
	/// </summary>
	private readonly NamedGroup2 _group;

	/// <summary>
	/// Indicates whether the instance was disposed.
	/// </summary>
	private bool _disposed;
	#endregion


	/// <summary>
	/// Initializes a new instance of the <see cref="EphemeralKey"/> class.
	/// </summary>
	/// <param name="key">The key material.</param>
	/// <param name="group">The named group.</param>
	public EphemeralKey(KeyMaterial2 key, NamedGroup2 group)
	{
		// The key material is stored as given and becomes owned by this instance, which disposes
		// it together with itself.
		_key = key;
		_group = group;
		_disposed = false;
	}

	#region properties

	/// <summary>
	/// Gets the key material.
	/// </summary>
	public KeyMaterial2 Key
	{
		get
		{
			// Key and Group throw once disposed, while the algorithm, private key and public key
			// shortcuts below read the key material directly.
			EnsureNotDisposed();
			return _key;
		}
	}

	/// <summary>
	/// Gets the named group.
	/// </summary>
	public NamedGroup2 Group
	{
		get
		{
			EnsureNotDisposed();
			return _group;
		}
	}

	/// <summary>
	/// Gets the public key algorithm.
	/// </summary>
	public AsymmetricKeyAlgorithmId AsymmetricKeyAlgorithmId => _key.AsymmetricKeyAlgorithmId;

	/// <summary>
	/// Gets the private key.
	/// </summary>
	public Optional<AsymmetricKeyAlgorithm> PrivateKey => _key.PrivateKey;

	/// <summary>
	/// Gets the public key array.
	/// </summary>
	public ByteSegment<byte> PublicKey => _key.PublicKey;
	#endregion

	#region IDisposable implementation

	/// <summary>
	/// Releases unmanaged and - optionally - managed resources.
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected virtual void Dispose(bool disposing)
	{
		// Key goes through EnsureNotDisposed, which still passes here because the disposed flag is
		// set only after this call returns.
		if (disposing) Key.Dispose();
	}

	/// <summary>
	/// Releases unmanaged and managed resources.
	/// </summary>
	public void Dispose()
	{
		// A second Dispose call returns early, so the key material is released only once.
		if (_disposed) return;

		Dispose(true);
		_disposed = true;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (_disposed) ExceptionHelper2.ThrowDisposed(typeof(EphemeralKey));
	}
	#endregion
}
