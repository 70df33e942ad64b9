using System.Security.Cryptography;

/// <summary>
/// Computes a 128-bit message digest hash for the input data.
/// </summary>
/// <seealso cref="T:System.Security.Cryptography.HashAlgorithm" />
internal class ManagedHash128 : System.Security.Cryptography.HashAlgorithm
{
	/// <summary>
	/// The digest engine that holds all hash state. This wrapper only forwards calls to it.
	/// </summary>
	private readonly Rebex.Security.Cryptography.MessageDigestAlgorithm _core;

	/// <summary>
	/// Exposes the same engine instance, so state changes made through it also show up in this hash
	/// object.
	/// </summary>
	internal IHashAlgorithm GetCore() => this._core;

	/// <summary>Initializes a new instance of the class.</summary>
	public ManagedHash128()
	  : this(false)
	{
	}

	internal ManagedHash128(bool skipFipsCheck)
	{
		// The FIPS check runs before any state is built, so a refused algorithm never allocates
		// its engine.
		if (!skipFipsCheck && CryptoSettings.UseFipsAlgorithmsOnly)
			throw new CryptographicException("Algorithm not supported in FIPS-compliant mode.");
		// 128 bits matches the 16 bytes that GetHash always returns.
		this.HashSizeValue = 128;
		this._core = new Md4Transform();
	}

	/// <summary>When overridden in a derived class, resets an implementation of the <see cref="T:System.Security.Cryptography.HashAlgorithm"></see> class to its initial state.</summary>
	public override void Initialize() => this._core.Reset();

	/// <summary>When overridden in a derived class, routes data written to the object into the hash algorithm for computing the hash.</summary>
	/// <param name="buffer">The input data.</param>
	/// <param name="offset">The offset into the byte array from which to begin using data.</param>
	/// <param name="count">The number of bytes in the byte array to use as data.</param>
	protected override void HashCore(byte[] buffer, int offset, int count) => this._core.Process(buffer, offset, count);

	/// <summary>When overridden in a derived class, finalizes the hash computation after the last data is processed by the cryptographic stream object.</summary>
	/// <returns>The computed hash code.</returns>
	protected override byte[] HashFinal() => this.HashValue = this._core.GetHash();
}
