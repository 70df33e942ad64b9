using Rebex.Security.Certificates;

/// <summary>
/// Certificate services of the TLS 1.3 server: adds the certificate authorities it accepts from
/// clients.
/// </summary>
internal interface IHandshakeMessage : CertificateSigner2
{
	ByteSegment<DistinguishedName> GetCertificateRequestExtensions(ServerName2 serverName);
}
