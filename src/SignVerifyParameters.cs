using Rebex.Security.Certificates;

/// <summary>
/// Parameters of a hash signature or its verification: the hash, the padding and, for PSS, the
/// mask generation hash and the salt size. Padding, PaddingMode and nbk are further names of
/// PaddingScheme; SaltLength is a further name of SaltSize.
/// </summary>
internal class SignVerifyParameters
{
	public SignVerifyParameters()
	{
		PaddingScheme = KeyExchangeStatus.None;
	}

	public SignatureHashAlgorithm HashAlgorithm { get; set; }

	public SignatureHashAlgorithm MaskGenHashAlgorithm { get; set; }

	public KeyExchangeStatus PaddingScheme { get; set; }

	public KeyExchangeStatus Padding
	{
		get { return PaddingScheme; }
		set { PaddingScheme = value; }
	}

	public KeyExchangeStatus PaddingMode
	{
		get { return PaddingScheme; }
		set { PaddingScheme = value; }
	}

	public KeyExchangeStatus nbk
	{
		get { return PaddingScheme; }
		set { PaddingScheme = value; }
	}

	/// <summary>
	/// PSS salt size in bytes.
	/// </summary>
	public int SaltSize { get; set; }

	public int SaltLength
	{
		get { return SaltSize; }
		set { SaltSize = value; }
	}
}
