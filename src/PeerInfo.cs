using System.Net;

/// <summary>
/// What a TLS socket knows of its peer: its address, the server name asked for and the certificate
/// chain it presented.
/// </summary>
public class PeerInfo
{
	internal PeerInfo(EndPoint endPoint, string serverName, CertificateChain certificates)
	{
		EndPoint = endPoint;
		ServerName = serverName;
		Certificates = certificates;
	}

	public EndPoint EndPoint { get; private set; }

	public string ServerName { get; private set; }

	public CertificateChain Certificates { get; private set; }
}
