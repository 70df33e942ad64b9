namespace Rebex.Net
{
	/// <summary>
	/// The outcome of a certificate check: Accept, or the reason the certificate was refused.
	/// </summary>
	public enum TlsCertificateAcceptance
	{
		Accept = 0,
		Other = 1,
		Bad = 2,
		Unsupported = 3,
		Revoked = 4,
		Expired = 5,
		UnknownAuthority = 6,
		CommonNameMismatch = 7,
		RevocationCheckFailed = 8,
		UnknownServerName = 9,
		InvalidKeyUsage = 10,
		UnsupportedSignatureAlgorithm = 11,
		BadCertificateStatusResponse = 12,
	}
}
