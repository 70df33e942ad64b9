/*
 * Names the TLS 1.3 cipher suites by their two-byte identifiers.
 */
namespace Rebex.Net.Tls13
{
	/// <summary>
	/// TLS 1.3 cipher suite (RFC 8446, B.4).
	/// </summary>
	internal enum StandardCipherSuite : ushort
	{
		TLS_AES_128_GCM_SHA256 = 0x1301,
		TLS_AES_256_GCM_SHA384 = 0x1302,
		TLS_CHACHA20_POLY1305_SHA256 = 0x1303,
		TLS_AES_128_CCM_SHA256 = 0x1304,
		TLS_AES_128_CCM_8_SHA256 = 0x1305,

		/// <summary>
		/// Alternate names for the first three suites; each equals the matching upper-case member.
		/// </summary>
		TlsAes128GcmSha256 = TLS_AES_128_GCM_SHA256,
		TlsAes256GcmSha384 = TLS_AES_256_GCM_SHA384,
		TlsChaCha20Poly1305Sha256 = TLS_CHACHA20_POLY1305_SHA256,
	}
}
