using Rebex.Security.Cryptography;

/// <summary>
/// RSA encryption padding: PKCS#1 v1.5 or OAEP with its hash, mask generation hash and label.
/// PaddingMode is a further name of PaddingScheme.
/// </summary>
internal class PaddingInfo
{
	public PaddingInfo(EncryptionPadding paddingScheme)
	{
		PaddingScheme = paddingScheme;
		HashAlgorithm = HashingAlgorithmId.SHA1;
		MaskGenHashAlgorithm = HashingAlgorithmId.SHA1;
	}

	public PaddingInfo(EncryptionPadding paddingScheme, HashingAlgorithmId hashAlgorithm)
	{
		PaddingScheme = paddingScheme;
		HashAlgorithm = hashAlgorithm;
		MaskGenHashAlgorithm = hashAlgorithm;
	}

	public EncryptionPadding PaddingScheme { get; set; }

	public EncryptionPadding PaddingMode
	{
		get { return PaddingScheme; }
		set { PaddingScheme = value; }
	}

	public HashingAlgorithmId HashAlgorithm { get; set; }

	public HashingAlgorithmId MaskGenHashAlgorithm { get; set; }

	public byte[] Label { get; set; }
}
