/// <summary>
/// Represents the abstract class from which all implementations of the Blowfish symmetric encryption algorithm must inherit.
/// </summary>
internal abstract class BlowfishBase : System.Security.Cryptography.SymmetricAlgorithm
{
	/// <summary>
	/// Initializes a new instance of the <see cref="T:BlowfishBase"></see> class
	/// </summary>
	protected BlowfishBase()
	{
		// The fields are set directly rather than through the KeySize and BlockSize setters, which
		// check sizes. So 256-bit keys and 64-bit blocks must stay within the legal sizes assigned
		// below.
		this.KeySizeValue = 256;
		this.BlockSizeValue = 64;
		this.LegalBlockSizesValue = BlowfishSizes.dff();
		this.LegalKeySizesValue = BlowfishSizes.dfe();
	}

	/// <summary>
	/// Creates an instance of the default implementation of the Blowfish symmetric encryption algorithm.  
	/// </summary>
	public static BlowfishBase Create() => new BlowfishCipher();
}
