/*
 * Lists TLS extension types with their two-byte codes; the ushort base type matches the 16-bit
 * extension type field.
 */
namespace Rebex.Net.Tls13.HandshakeProtocol.Extensions
{
	/// <summary>
	/// TLS extension type (RFC 8446, 4.2).
	/// </summary>
	internal enum ExtensionType : ushort
	{
		ServerName = 0,
		MaxFragmentLength = 1,
		StatusRequest = 5,
		SupportedGroups = 10,
		SignatureAlgorithms = 13,
		UseSrtp = 14,
		Heartbeat = 15,
		ApplicationLayerProtocolNegotiation = 16,
		SignedCertificateTimestamp = 18,
		ClientCertificateType = 19,
		ServerCertificateType = 20,
		Padding = 21,
		PreSharedKey = 41,
		EarlyData = 42,
		SupportedVersions = 43,
		Cookie = 44,
		PskKeyExchangeModes = 45,
		CertificateAuthorities = 47,
		OidFilters = 48,
		PostHandshakeAuth = 49,
		SignatureAlgorithmsCert = 50,
		KeyShare = 51,

		/// <summary>
		/// Second name for code 45; it equals PskKeyExchangeModes, so either name converts to the
		/// same wire value.
		/// </summary>
		PreSharedKeyExchangeModes = PskKeyExchangeModes,
	}
}
