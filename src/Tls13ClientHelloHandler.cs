using System;

/// <summary>
/// Answers the TLS 1.3 server's accepted ClientHello with the certificates for the server name the
/// client asked for: the socket's ClientHelloReceived handler picks them (RequestTarget), otherwise
/// the settings' certificates or listener certificate are used. No application protocol is chosen.
/// </summary>
internal class Tls13ClientHelloHandler : HandlerBase
{
	private readonly ConnectionTarget _settings;
	private readonly TlsSocket _owner;

	public Tls13ClientHelloHandler(ConnectionTarget settings, TlsSocket owner)
	{
		_settings = settings;
		_owner = owner;
	}

	public void Process(HandshakeMessage message)
	{
		CertificateChain[] certificates = _owner is RequestTarget target
			? target.OnClientHelloReceived(message.SniMatch)
			: _settings.Certificates;
		if (certificates == null && _settings.Listener != null)
			certificates = new[] { _settings.Listener };
		message.ServerName = certificates ?? Array.Empty<CertificateChain>();
	}
}
