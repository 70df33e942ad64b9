/// <summary>
/// Triple DES algorithm whose constructor throws when FIPS-only mode is on, unless the check is
/// skipped; its encryptor and decryptor are both built from the key alone.
/// </summary>
internal class FipsTripleDes : TripleDesBase
{
	public FipsTripleDes()
	  : this(false)
	{
	}

	internal FipsTripleDes(bool skipFipsCheck)
	{
		// Public callers always run the check.
		if (skipFipsCheck || !CryptoSettings.UseFipsAlgorithmsOnly)
			return;
		throw new System.Security.Cryptography.CryptographicException("Algorithm not supported in FIPS-compliant mode.");
	}

	public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) => new TripleDesTransform(rgbKey);

	public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(
	  byte[] rgbKey,
	  byte[] rgbIV)
	{
		return this.CreateDecryptor(rgbKey, rgbIV);
	}
}
