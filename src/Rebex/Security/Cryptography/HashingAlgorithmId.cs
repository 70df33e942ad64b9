namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Hash algorithm identifier. Zero is no algorithm, so a failed lookup reads as 0.
	/// </summary>
	public enum HashingAlgorithmId
	{
		MD5 = 1,
		SHA1 = 2,
		SHA256 = 3,
		SHA384 = 4,
		SHA512 = 5,
		MD4 = 6,
		SHA224 = 7,
	}
}
