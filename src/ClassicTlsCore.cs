using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

/// <summary>
/// The TLS 1.0-1.2 core of the legacy mode. Before negotiation it passes bytes through
/// unencrypted (see TlsCoreBase); Negotiate runs the TLS 1.0-1.2 engine (ClassicTlsEngine).
/// </summary>
internal class ClassicTlsCore : TlsCoreBase
{
	private AccessGate _prepareGate;

	public ClassicTlsCore(ITransport2 transport) : base(transport)
	{
	}

	/// <summary>
	/// The gate TlsSocket sets while a Prepare call creates the handshake task.
	/// </summary>
	internal void SetPrepareGate(AccessGate prepareGate)
	{
		_prepareGate = prepareGate;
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
