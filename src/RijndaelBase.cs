/// <summary>
/// Represents the abstract class from which all implementations of the Rijndael symmetric encryption algorithm must inherit.
/// </summary>
internal abstract class RijndaelBase : System.Security.Cryptography.SymmetricAlgorithm
{
	/// <summary>
	/// Initializes a new instance of the <see cref="T:RijndaelBase" /> class.
	/// </summary>
	protected RijndaelBase()
	{
		// Set directly, bypassing the setter checks, so a 192-bit key and 128-bit block must stay
		// within the legal sizes assigned below.
		this.KeySizeValue = 192;
		this.BlockSizeValue = 128;
		this.LegalBlockSizesValue = RijndaelSizes.vwx();
		this.LegalKeySizesValue = RijndaelSizes.vww();
	}

	/// <summary>
	/// Creates an instance of the default implementation of the Rijndael symmetric encryption algorithm.  
	/// </summary>
	/// <returns>A Rijndael encryption algorithm</returns>
	public static RijndaelBase Create() => new Rijndael192Cipher();
}
