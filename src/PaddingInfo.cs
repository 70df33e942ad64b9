using Rebex.Security.Cryptography;

/// <summary>
/// RSA encryption padding: PKCS#1 v1.5 or OAEP with its hash, mask generation hash and label.
/// PaddingMode is a further name of PaddingScheme.
/// </summary>
internal class PaddingInfo
{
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
