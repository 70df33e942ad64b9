namespace Rebex.Net
{
	/// <summary>
	/// Key exchange algorithm of a cipher.
	/// </summary>
	public enum TlsKeyExchangeAlgorithm
	{
		None = 0,
		RSA = 1,
		DHE = 2,
		ECDHE = 3,
	}

	/// <summary>
	/// Bulk cipher algorithm of a cipher.
	/// </summary>
	public enum TlsBulkCipherAlgorithm
	{
		None = 0,
		RC4 = 1,
		DES = 2,
		TripleDES = 3,
		AES = 4,
		Chacha20Poly1305 = 5,
	}

	/// <summary>
	/// Bulk cipher mode of a cipher.
	/// </summary>
	public enum TlsBulkCipherMode
	{
		None = 0,
		CBC = 1,
		GCM = 2,
	}

	/// <summary>
	/// MAC algorithm of a cipher; AEAD ciphers have None.
	/// </summary>
	public enum TlsMacAlgorithm
	{
		None = 0,
		MD5 = 1,
		SHA1 = 2,
		SHA256 = 3,
		SHA384 = 4,
	}

	/// <summary>
	/// Cipher suite identifiers (RFC 5246 A.5); the value is the wire value.
	/// </summary>
	public enum TlsCipherSuiteId : ushort
	{
		NULL = 0x0000,
	}
}
