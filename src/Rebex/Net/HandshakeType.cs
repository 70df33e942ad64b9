namespace Rebex.Net
{
	/// <summary>
	/// TLS 1.0-1.2 handshake message types (RFC 5246 7.4, RFC 6066 8).
	/// </summary>
	public enum HandshakeType : byte
	{
		HelloRequest = 0,
		ClientHello = 1,
		ServerHello = 2,
		Certificate = 11,
		ServerKeyExchange = 12,
		CertificateRequest = 13,
		ServerHelloDone = 14,
		CertificateVerify = 15,
		ClientKeyExchange = 16,
		Finished = 20,
		CertificateStatus = 22,
	}
}
