using Rebex.Security.Cryptography;

/// <summary>
/// Options of a signature made through a certificate or key: hash, RSA padding and the encoding of
/// a DSA/ECDSA signature value. Encoding and SignatureFormat are further names of Format.
/// </summary>
public class SignatureOptions
{
	public SignatureOptions()
	{
		HashAlgorithm = HashingAlgorithmId.SHA256;
	}

	public HashingAlgorithmId HashAlgorithm { get; set; }

	public SignaturePaddingScheme PaddingScheme { get; set; }

	public SignatureFormat Format { get; set; }

	public SignatureFormat Encoding
	{
		get { return Format; }
		set { Format = value; }
	}

	public SignatureFormat SignatureFormat
	{
		get { return Format; }
		set { Format = value; }
	}
}
