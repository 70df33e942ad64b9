namespace Rebex.Net
{
	/// <summary>
	/// Hash byte of a TLS 1.2 signature and hash algorithm pair (RFC 5246 7.4.1.4.1).
	/// </summary>
	public enum TlsHashAlgorithm : byte
	{
		None = 0,
		MD5 = 1,
		SHA1 = 2,
		SHA224 = 3,
		SHA256 = 4,
		SHA384 = 5,
		SHA512 = 6,
	}

	/// <summary>
	/// Signature byte of a TLS 1.2 signature and hash algorithm pair (RFC 5246 7.4.1.4.1, RFC 8422).
	/// </summary>
	public enum TlsSignatureAlgorithm : byte
	{
		Anonymous = 0,
		RSA = 1,
		DSA = 2,
		ECDSA = 3,
	}
}
