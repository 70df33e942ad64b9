using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Socket = System.Net.Sockets.Socket;

/// <summary>
/// Base of the cores a TlsSocket delegates to. It holds the settings that TlsSocket copies from
/// core to core and gives the plaintext path: until a core has negotiated, bytes pass through to the
/// transport (sync calls) or to the attached channel (async calls) unencrypted. The Plain and HTTP
/// protocols and the SMTP exchange before STARTTLS rely on it.
/// </summary>
internal abstract class TlsCoreBase : ITlsCore, ISignatureCodec, IDisposable, IAsyncDisposable
{
	private const string NotSecureMessage = "The connection is not secured yet.";

	private readonly ITransport2 _transport;
	private IChannel _channel;
	private ConnectionTarget _tlsSettings;
	private int _sendBufferSize;
	private int _receiveBufferSize;
	private int _timeout;
	private ClassicTlsEngine _engine;

	protected TlsCoreBase()
	{
		_tlsSettings = new ConnectionTarget();
		_sendBufferSize = -1;
		_receiveBufferSize = -1;
		_timeout = -1;
	}

	protected TlsCoreBase(ITransport2 transport) : this()
	{
		_transport = transport ?? throw new ArgumentNullException("transport");
	}

	/// <summary>
	/// The socket this core works for.
	/// </summary>
	public TlsSocket Owner { get; set; }

	protected ITransport2 Transport => _transport;

	protected IChannel Channel => _channel;

	/// <summary>
	/// The channel the async calls use; TlsSocket builds one per socket and attaches it to every core
	/// it creates, so a core switch keeps the connection.
	/// </summary>
	internal void AttachChannel(IChannel channel)
	{
		_channel = channel;
	}

	#region settings

	/// <summary>
	/// The transport's time limit; a core without a transport keeps the value itself.
	/// </summary>
	public virtual int Timeout
	{
		get => _transport != null ? _transport.Timeout : _timeout;
		set
		{
			if (_transport != null)
				_transport.Timeout = value;
			else
				_timeout = value;
		}
	}

	public virtual int SendBufferSize
	{
		get => _sendBufferSize;
		set => _sendBufferSize = value;
	}

	public virtual int ReceiveBufferSize
	{
		get => _receiveBufferSize;
		set => _receiveBufferSize = value;
	}

	public virtual ConnectionTarget TlsSettings
	{
		get => _tlsSettings;
		set => _tlsSettings = value ?? throw new ArgumentNullException("value");
	}

	public LogWriter2 LogWriter { get; set; }

	public IInformationSource Callbacks { get; set; }

	#endregion

	#region state

	public virtual Socket Socket
	{
		get
		{
			SocketExtensions.SocketResult result = SocketExtensions.GetSocket(_transport);
			return result.HasSocket && result.Socket.HasValue ? result.Socket.GetValue() : null;
		}
	}

	public virtual EndPoint LocalEndPoint => _transport.LocalEndPoint;

	public virtual EndPoint RemoteEndPoint => _transport.RemoteEndPoint;

	public virtual ProtocolSettings ProtocolParameters => new ProtocolSettings(_transport);

	public virtual bool IsConnected => _transport.IsConnected;

	/// <summary>
	/// False until a handshake has completed; the plaintext path never is.
	/// </summary>
	public virtual bool IsSecure => _engine != null && _engine.IsSecure;

	public virtual TlsSessionCache Session => null;

	public virtual TlsCipher Cipher => _engine != null ? _engine.GetCipher() : TlsCipher.None;

	/// <summary>
	/// The name sent in SNI (client), or the one the client asked for (server, once negotiated).
	/// </summary>
	public virtual string ServerName => _engine != null && ConnectionEnd == TlsConnectionEnd.Server ? _engine.RequestedServerName : _tlsSettings.ServerName;

	public virtual CertificateChain BytesSent => _engine?.LocalChain;

	public virtual CertificateChain BytesReceived => _engine?.PeerChain;

	public virtual TlsConnectionEnd ConnectionEnd => _tlsSettings.ConnectionEnd;

	public virtual PeerInfo PeerState => new PeerInfo(RemoteEndPoint, ServerName, BytesReceived);

	/// <summary>
	/// Remaining lifetime of the session in seconds; no session, no lifetime.
	/// </summary>
	public virtual int Ttl => 0;

	public virtual string SessionId => Session?.ToString();

	public virtual IAcceptedSocket Accept()
	{
		if (_transport is IAsyncSocket asyncSocket)
			return asyncSocket.Accept();

		return _transport.IsConnected ? IAcceptedSocket.Connected : IAcceptedSocket.Disconnected;
	}

	public virtual bool Poll(int microSeconds, SelectMode2 mode) => _transport.Poll(microSeconds, mode);

	#endregion

	#region connect

	public virtual void Connect(EndPoint remoteEP) => _transport.Connect(remoteEP);

	public virtual void Connect(string serverName, int serverPort) => _transport.Connect(serverName, serverPort);

	public virtual IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
	{
		return AsyncResultUtils.Begin(callback, state, Task.Run(() => Connect(remoteEP)));
	}

	public virtual IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
	{
		return AsyncResultUtils.Begin(callback, state, Task.Run(() => Connect(serverName, serverPort)));
	}

	public virtual void EndConnect2(IAsyncResult asyncResult) => AsyncResultUtils.End(asyncResult);

	#endregion

	#region handshake

	public abstract void Negotiate();

	public abstract Tls13Result<TlsVersion> Handshake();

	public abstract Task<Tls13Result<TlsVersion>> HandshakeAsync();

	/// <summary>
	/// Sends the server's final handshake flight (TLS 1.3 server end only).
	/// </summary>
	public virtual Task ServerFinishAsync()
	{
		throw new InvalidOperationException(NotSecureMessage);
	}

	/// <summary>
	/// Runs the TLS 1.0-1.2 handshake over the transport with this core's settings (a ClientHello
	/// handed over by another core is replayed); from then on data goes through the engine's records.
	/// </summary>
	protected TlsVersion NegotiateClassic()
	{
		ConnectionTarget settings = _tlsSettings;
		bool isServer = settings.ConnectionEnd == TlsConnectionEnd.Server;
		var engine = new ClassicTlsEngine(_transport, isServer)
		{
			AllowedVersions = settings.AllowedVersions,
			AllowedSuites = settings.AllowedSuites,
			DhKeySize = settings.DhKeySize,
			Groups = GetGroups(settings.AllowedCurves),
			ServerName = settings.ServerName,
			Log = message => LogWriter?.Write(LogLevel.Info, "TLS", message),
		};

		ClientHelloState pending = settings.PendingClientHello;
		if (pending != null)
		{
			engine.PendingClientHello = pending.ClientHelloRawData.IsNull ? null : pending.ClientHelloRawData.ToArray();
			engine.PendingReceived = pending.ReceivedData.IsNull ? null : pending.ReceivedData.ToArray();
		}

		if (isServer)
		{
			engine.Certificates = settings.Certificates ?? (settings.Listener != null ? new[] { settings.Listener } : null);
			if (Owner is RequestTarget target)
				engine.ClientHelloReceived = name => target.OnClientHelloReceived(name);

			// A server with a validator asks for a client certificate; a client that sends none
			// is left to the tunnel's own rules.
			if (settings.CertificateValidator != null)
			{
				engine.RequestClientCertificate = true;
				var validator = new TlsCertificateValidatorProxy(null, settings.CertificateValidator);
				engine.ValidatePeer = chain => chain.Count == 0 ? null : ToAlert(validator.Evaluate(Owner, null, chain));
			}
		}
		else
		{
			var validator = new TlsCertificateValidatorProxy(null, settings.CertificateValidator);
			engine.ValidatePeer = chain => ToAlert(validator.Evaluate(Owner, settings.ServerName, chain));
			if (settings.ClientCertificateHandler != null)
				engine.ClientCertificate = settings.ClientCertificateHandler.Select;
		}

		engine.Handshake();
		_engine = engine;

		switch (engine.Version)
		{
			case TlsProtocolVersion.Tls10: return TlsVersion.TLS10;
			case TlsProtocolVersion.Tls11: return TlsVersion.TLS11;
			default: return TlsVersion.TLS12;
		}
	}

	/// <summary>
	/// The TLS named-group numbers of the allowed curves.
	/// </summary>
	private static int[] GetGroups(AlgorithmIds[] curves)
	{
		var groups = new System.Collections.Generic.List<int>();
		foreach (AlgorithmIds curve in curves ?? ConnectionTarget.DefaultCurves)
		{
			switch (curve)
			{
				case AlgorithmIds.Curve25519: groups.Add(29); break;
				case AlgorithmIds.EcdhNistP256: groups.Add(23); break;
				case AlgorithmIds.EcdhNistP384: groups.Add(24); break;
				case AlgorithmIds.EcdhNistP521: groups.Add(25); break;
				case AlgorithmIds.BrainpoolP256r1: groups.Add(26); break;
				case AlgorithmIds.BrainpoolP384r1: groups.Add(27); break;
				case AlgorithmIds.BrainpoolP512r1: groups.Add(28); break;
			}
		}
		return groups.ToArray();
	}

	private static AlertDescription3? ToAlert(TlsCertificateAcceptance acceptance)
	{
		switch (acceptance)
		{
			case TlsCertificateAcceptance.Accept: return null;
			case TlsCertificateAcceptance.Revoked: return AlertDescription3.CertificateRevoked;
			case TlsCertificateAcceptance.Expired: return AlertDescription3.CertificateExpired;
			case TlsCertificateAcceptance.UnknownAuthority: return AlertDescription3.UnknownCa;
			case TlsCertificateAcceptance.Unsupported:
			case TlsCertificateAcceptance.UnsupportedSignatureAlgorithm: return AlertDescription3.UnsupportedCertificate;
			case TlsCertificateAcceptance.Bad:
			case TlsCertificateAcceptance.CommonNameMismatch: return AlertDescription3.BadCertificate;
			default: return AlertDescription3.CertificateUnknown;
		}
	}

	#endregion

	#region synchronous send and receive

	public int Send(byte[] buffer) => Send(buffer, 0, buffer.Length, SocketFlags.None);

	public int Send(byte[] buffer, SocketFlags socketFlags) => Send(buffer, 0, buffer.Length, socketFlags);

	public int Send(byte[] buffer, int size, SocketFlags socketFlags) => Send(buffer, 0, size, socketFlags);

	public int Send(byte[] buffer, int offset, int size) => Send(buffer, offset, size, SocketFlags.None);

	public int Send(ArraySegment<byte> buffer) => Send(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

	public virtual int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags) => _engine != null ? _engine.Send(buffer, offset, size) : _transport.Send(buffer, offset, size, socketFlags);

	public int Receive(byte[] buffer) => Receive(buffer, 0, buffer.Length, SocketFlags.None);

	public int Receive(byte[] buffer, SocketFlags socketFlags) => Receive(buffer, 0, buffer.Length, socketFlags);

	public int Receive(byte[] buffer, int size, SocketFlags socketFlags) => Receive(buffer, 0, size, socketFlags);

	public int Receive(byte[] buffer, int offset, int size) => Receive(buffer, offset, size, SocketFlags.None);

	public int Receive(ArraySegment<byte> buffer) => Receive(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

	public virtual int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags) => _engine != null ? _engine.Receive(buffer, offset, size) : _transport.Receive(buffer, offset, size, socketFlags);

	/// <summary>
	/// Nothing is buffered on the plaintext path, so there is nothing to push out.
	/// </summary>
	public virtual void Flush()
	{
	}

	/// <summary>
	/// A secured connection sends close_notify before its sending side shuts down.
	/// </summary>
	public virtual void Shutdown(SocketShutdown how)
	{
		if (_engine != null && how != SocketShutdown.Receive)
			_engine.Close();
		_transport.Shutdown(how);
	}

	#endregion

	#region asynchronous send and receive

	public virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		return AsyncResultUtils.Begin(callback, state, Task.Run(() => Send(buffer, offset, size, socketFlags)));
	}

	public virtual int EndSend(IAsyncResult asyncResult) => AsyncResultUtils.End<int>(asyncResult);

	public virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		return AsyncResultUtils.Begin(callback, state, Task.Run(() => Receive(buffer, offset, size, socketFlags)));
	}

	public virtual int EndReceive(IAsyncResult asyncResult) => AsyncResultUtils.End<int>(asyncResult);

	/// <summary>
	/// Once secured, the async calls run the engine's blocking calls on the thread pool.
	/// </summary>
	public virtual Task<int> ReadAsync(ArraySegment<byte> buffer)
	{
		if (_engine != null)
			return Task.Run(() => _engine.Receive(buffer.Array, buffer.Offset, buffer.Count));
		return GetChannel().ReadAsync(buffer);
	}

	public virtual Task<int> WriteAsync(ArraySegment<byte> buffer)
	{
		if (_engine != null)
			return Task.Run(() => _engine.Send(buffer.Array, buffer.Offset, buffer.Count));
		return GetChannel().WriteAsync(buffer);
	}

	/// <summary>
	/// Ends the sending side of the channel (with close_notify once secured).
	/// </summary>
	public virtual Task FlushAsync()
	{
		if (_engine != null)
			return Task.Run(() => Shutdown(SocketShutdown.Send));
		return GetChannel().FlushAsync();
	}

	private IChannel GetChannel()
	{
		if (_channel == null)
			throw new InvalidOperationException("No channel is attached to the TLS core.");
		return _channel;
	}

	#endregion

	#region session items

	/// <summary>
	/// The plaintext path holds no session items.
	/// </summary>
	public virtual ISessionItem LookupItem(SessionKey key) => null;

	public virtual bool ContainsItem(SessionKey key) => false;

	public ISessionItem LookupItem(ClientRole role) => LookupItem(SessionKey.FromType(role));

	public bool ContainsItem(ClientRole role) => ContainsItem(SessionKey.FromType(role));

	#endregion

	#region closing

	/// <summary>
	/// Closes the channel. The socket's channel only really closes while the socket itself is
	/// closing; for a core that has been switched out the call leaves the connection open.
	/// </summary>
	public virtual void Close()
	{
		_engine?.Close();
		_channel?.Dispose();
	}

	public void Dispose() => Close();

	public virtual ValueTask DisposeAsync()
	{
		return _channel != null ? _channel.DisposeAsync() : default(ValueTask);
	}

	#endregion
}
