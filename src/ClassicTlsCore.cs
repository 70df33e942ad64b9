using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

/// <summary>
/// The TLS 1.0-1.2 core of the legacy mode. Before negotiation it passes bytes through
/// unencrypted (see TlsCoreBase); the handshake that secures it belongs to the classic engine.
/// </summary>
internal class ClassicTlsCore : TlsCoreBase
{
	private const string HandshakeUnavailableMessage = "The TLS 1.0-1.2 handshake is not available in this build.";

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
