using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

/// <summary>
/// The core of the modern mode, for TLS 1.0-1.2 over the TLS 1.3-capable engine. Before
/// negotiation it passes bytes through unencrypted (see TlsCoreBase); the handshake that secures it
/// belongs to the TLS 1.3 engine glue.
/// </summary>
internal class Tls13Core : TlsCoreBase
{
	private const string HandshakeUnavailableMessage = "The TLS handshake of the modern core is not available in this build.";

	public Tls13Core(ITransport2 transport) : base(transport)
	{
	}

	public override void Negotiate()
	{
		throw new TlsException(HandshakeUnavailableMessage);
	}

	public override Tls13Result<TlsVersion> Handshake()
	{
		throw new TlsException(HandshakeUnavailableMessage);
	}

	public override Task<Tls13Result<TlsVersion>> HandshakeAsync()
	{
		return Task.FromException<Tls13Result<TlsVersion>>(new TlsException(HandshakeUnavailableMessage));
	}
}
