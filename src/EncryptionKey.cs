using System;


/// <summary>
/// An encryption key with its size.
/// </summary>
internal struct EncryptionKey : IEquatable<EncryptionKey>
{
	#region private fields

	/// <summary>
	/// The key.
	/// </summary>
	[SensitiveData]
	private ByteSegment<byte> _keyBytes;

	/// <summary>
	/// The key size.
	/// </summary>
	[SensitiveData]
	private readonly KeySize2 _parameters;

	/// <summary>
	/// Indicates whether the value was initialized.
	/// </summary>
	[SensitiveData]
	private bool _isValidated;

	#endregion


	/// <summary>
	/// Initializes a new instance of the <see cref="EncryptionKey"/> struct.
	/// </summary>
	/// <param name="key">The key.</param>
	/// <param name="parameters">The key size.</param>
	public EncryptionKey(ByteSegment<byte> key, KeySize2 parameters)
	{
		// The key is accepted only when its length equals the declared key size in bytes; any
		// other length throws.
		if (key.ylo != parameters.KeySizeInBytes) throw new ArgumentException(nameof(key));

		_keyBytes = key;
		_parameters = parameters;
		// A default instance of this struct leaves the flag false, so AssertValid and the implicit
		// conversion reject it.
		_isValidated = true;
	}

	#region properties

	/// <summary>
	/// Gets a value indicating whether this instance is initialized.
	/// <c>true</c> if initialized; otherwise, <c>false</c>.
	/// </summary>
	public bool IsValidated => _isValidated;

	/// <summary>
	/// Gets the key.
	/// </summary>
	public ByteSegment<byte> KeyBytes => _keyBytes;

	/// <summary>
	/// Gets the key size.
	/// </summary>
	public KeySize2 Parameters => _parameters;
	#endregion

	/// <summary>
	/// Throws when the instance was not initialized.
	/// </summary>
	public void AssertValid()
	{
		// Unlike ImportedKey, this check is not limited to DEBUG builds, so it runs in every
		// build.
		if (!IsValidated) ExceptionHelper2.ThrowInvalidObject<EncryptionKey>();
	}

	#region explicit casts and conversions

	/// <summary>
	/// Converts instance of <see cref="EncryptionKey"/> to <c>ByteSegment&lt;byte&gt;</c>.
	/// </summary>
	/// <param name="key">The key.</param>
	/// <returns>The <c>ByteSegment&lt;byte&gt;</c> represented <see cref="EncryptionKey"/>.</returns>
	public static implicit operator ByteSegment<byte>(EncryptionKey key)
	{
		// Converting a default instance throws before any key bytes are exposed.
		key.AssertValid();
		return key.KeyBytes;
	}
	#endregion

	#region IEquatable implementation
	/// <summary>
	/// Indicates whether the current object is equal to another object of the same type.
	/// </summary>
	/// <param name="other">An object to compare with this object.</param>
	/// <returns>
	/// <c>true</c> if the current object is equal to the <paramref name="other" /> parameter; otherwise,
	/// <c>false</c>.
	/// </returns>
	public bool Equals(EncryptionKey other) => _keyBytes.Equals(other._keyBytes) && _parameters.Equals(other._parameters);

	/// <summary>
	/// Determines whether the specified <see cref="object" /> is equal to this instance.
	/// </summary>
	/// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
	/// <returns>
	/// <c>true</c> if the specified <see cref="object" /> is equal to this
	/// instance; otherwise, <c>false</c>.
	/// </returns>
	public override bool Equals(object obj) => obj is EncryptionKey key && Equals(key);

	/// <summary>
	/// Returns a hash code for this instance.
	/// </summary>
	/// <returns>
	/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
	/// </returns>
	public override int GetHashCode() => _keyBytes.GetHashCode() * 397 ^ _parameters.GetHashCode();
	#endregion
}
