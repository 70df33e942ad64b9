using System;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;
using Socket = System.Net.Sockets.Socket;

/// <summary>
/// The server-side TLS socket of an accepted connection. When the client's ClientHello arrives it
/// raises ClientHelloReceived, so the handler can pick the certificates for the server name asked
/// for before the handshake goes on.
/// </summary>
internal class RequestTarget : TlsSocket
{
	/// <summary>
	/// Wraps an accepted connection.
	/// </summary>
	public RequestTarget(Socket socket) : base(socket, true)
	{
		GetTlsSettings().ConnectionEnd = TlsConnectionEnd.Server;
	}

	internal RequestTarget(ITransport2 transport) : base(transport, true, Tls13Handshake.Default)
	{
		GetTlsSettings().ConnectionEnd = TlsConnectionEnd.Server;
	}

	/// <summary>
	/// Raised when the client's ClientHello has been received, before the server answers it.
	/// </summary>
	public event EventHandler<ClientHelloEventArgs> ClientHelloReceived;

	/// <summary>
	/// Called by the core that received the ClientHello. Certificates the handlers select replace the
	/// ones in the settings; the certificates to use are returned.
	/// </summary>
	internal CertificateChain[] OnClientHelloReceived(string serverName)
	{
		ConnectionTarget settings = GetTlsSettings();
		var e = new ClientHelloEventArgs(serverName);

		EventHandler<ClientHelloEventArgs> handler = ClientHelloReceived;
		if (handler != null)
			handler(this, e);

		if (e.SelectedCertificates != null)
			settings.Certificates = e.SelectedCertificates;

		return settings.Certificates;
	}
}
