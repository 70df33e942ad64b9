using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

/// <summary>
/// The core of the modern mode, for TLS 1.0-1.2 over the TLS 1.3-capable engine. Before
/// negotiation it passes bytes through unencrypted (see TlsCoreBase); its handshake runs the TLS
/// 1.0-1.2 engine (ClassicTlsEngine), replaying a ClientHello the TLS 1.3 engine handed over.
/// </summary>
internal class Tls13Core : TlsCoreBase
{
	public Tls13Core(ITransport2 transport) : base(transport)
	{
	}

	public override void Negotiate()
	{
		NegotiateClassic();
	}

	public override Tls13Result<TlsVersion> Handshake()
	{
		return NegotiateClassic();
	}

	public override Task<Tls13Result<TlsVersion>> HandshakeAsync()
	{
		return Task.Run(() => Handshake());
	}
}
