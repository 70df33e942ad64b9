namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Encoding of a DSA/ECDSA signature value. Pkcs and Asn1 both mean the DER-encoded
	/// SEQUENCE { r, s }; Raw is the fixed-length concatenation r || s.
	/// </summary>
	public enum SignatureFormat
	{
		Unspecified = 0,
		Pkcs = 1,
		Asn1 = 1,
		Raw = 2,
	}

	/// <summary>
	/// RSA signature padding: Default is PKCS#1 v1.5.
	/// </summary>
	public enum SignaturePaddingScheme
	{
		Default = 0,
		Pss = 1,
	}
}
