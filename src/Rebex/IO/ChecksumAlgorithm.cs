using Rebex.Security.Cryptography;

namespace Rebex.IO
{
	/// <summary>
	/// File checksum algorithm; values equal the matching <see cref="HashingAlgorithmId"/>.
	/// </summary>
	public enum ChecksumAlgorithm
	{
		MD5 = HashingAlgorithmId.MD5,
		SHA1 = HashingAlgorithmId.SHA1,
		SHA256 = HashingAlgorithmId.SHA256,
		SHA384 = HashingAlgorithmId.SHA384,
		SHA512 = HashingAlgorithmId.SHA512,
	}
}
