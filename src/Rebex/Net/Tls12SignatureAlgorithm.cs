namespace Rebex.Net
{
	/// <summary>
	/// TLS 1.2 signature and hash algorithm pairs (RFC 5246 7.4.1.4.1, RFC 8422, RFC 8446 4.2.3).
	/// The value is the wire value: the hash byte, then the signature byte.
	/// </summary>
	public enum Tls12SignatureAlgorithm : ushort
	{
		rsa_pkcs1_sha1 = 0x0201,
		dsa_sha1 = 0x0202,
		ecdsa_sha1 = 0x0203,
		rsa_pkcs1_sha256 = 0x0401,
		ecdsa_secp256r1_sha256 = 0x0403,
		rsa_pkcs1_sha384 = 0x0501,
		ecdsa_secp384r1_sha384 = 0x0503,
		rsa_pkcs1_sha512 = 0x0601,
		ecdsa_secp521r1_sha512 = 0x0603,
		ed25519 = 0x0807,
		ed448 = 0x0808,

		RsaSha1 = rsa_pkcs1_sha1,
		Dsa = dsa_sha1,
		Ecdsa = ecdsa_sha1,
		RsaSha256 = rsa_pkcs1_sha256,
		EcdsaSha256 = ecdsa_secp256r1_sha256,
		RsaSha384 = rsa_pkcs1_sha384,
		EcdsaSha384 = ecdsa_secp384r1_sha384,
		RsaSha512 = rsa_pkcs1_sha512,
		EcdsaSha512 = ecdsa_secp521r1_sha512,
		Ed25519 = ed25519,
		Ed448 = ed448,
	}
}
