using System;
using System.Diagnostics;


/// <summary>
/// A key with its size.
/// </summary>
internal struct ImportedKey : IEquatable<ImportedKey>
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
	private readonly ByteSize _parameters;

	/// <summary>
	/// Indicates whether the value was initialized.
	/// </summary>
	[SensitiveData]
	private bool _isValidated;

	#endregion


	/// <summary>
	/// Initializes a new instance of the <see cref="ImportedKey"/> struct.
	/// </summary>
	/// <param name="key">The key.</param>
	/// <param name="parameters">The key size.</param>
	public ImportedKey(ByteSegment<byte> key, ByteSize parameters)
	{
		// The key is accepted only when its length equals the declared byte size, so a validated
		// instance always matches its size.
		if (key.ylo != parameters.Bytes) throw new ArgumentException(nameof(key));

		_keyBytes = key;
		_parameters = parameters;
		// A default instance of this struct leaves the flag false, which is how an uninitialised
		// key is told apart from a built one.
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
	public ByteSize Parameters => _parameters;
	#endregion

	/// <summary>
	/// Throws when the instance was not initialized.
	/// </summary>
	[Conditional("DEBUG")]
	public void AssertValid()
	{
		// This check exists only in DEBUG builds, and the implicit conversion below does not call
		// it, so release builds read default keys silently.
		if (!IsValidated) ExceptionHelper2.ThrowInvalidObject<ImportedKey>();
	}

	#region explicit casts and conversions

	/// <summary>
	/// Converts instance of <see cref="ImportedKey"/> to <c>ByteSegment&lt;byte&gt;</c>.
	/// </summary>
	/// <param name="key">The key.</param>
	/// <returns>The <c>ByteSegment&lt;byte&gt;</c> represented <see cref="ImportedKey"/>.</returns>
	public static implicit operator ByteSegment<byte>(ImportedKey key) => key.KeyBytes;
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
	public bool Equals(ImportedKey other) => _keyBytes.Equals(other._keyBytes) && _parameters.Equals(other._parameters);

	/// <summary>
	/// Determines whether the specified <see cref="object" /> is equal to this
	/// instance.
	/// </summary>
	/// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
	/// <returns>
	/// <c>true</c> if the specified <see cref="object" /> is equal to this
	/// instance; otherwise, <c>false</c>.
	/// </returns>
	public override bool Equals(object obj) => obj is ImportedKey key && Equals(key);

	/// <summary>
	/// Returns a hash code for this instance.
	/// </summary>
	/// <returns>
	/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
	/// </returns>
	public override int GetHashCode() => _keyBytes.GetHashCode() * 397 ^ _parameters.GetHashCode();
	#endregion
}
