/*
 * Client-side TLS socket that connects an ITransport2 transport to a remote host and prepares the
 * TLS settings for negotiation. Every connect path, whether synchronous, asynchronous or
 * Begin/End, checks state and turns the endpoint into an IP endpoint. When the host is not a
 * literal address it resolves it through DNS. It also creates the credential once, opens the
 * underlying Socket and records the host name. ValidateKeys then works on a clone of the stored
 * ConnectionTarget: it enforces client-side use and version rules, wraps the certificate validator
 * and fills ServerName from the recorded host name before passing the copy to the base class.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Rebex;
using Rebex.Net;
using Rebex.Utils;

/// <summary>
/// Represents a client-side TLS socket.
/// </summary>
internal class TlsClientSocket : TlsSocket, IInformationSource
{
	private const string SocketName = "TlsClientSocket";
	private const string MessageConnectAsyncNotSupported = "ConnectAsync method is not supported.";
	private const string MessageConnectNotSupported = "Connect method is not supported.";
	private const string MessageConnectedAlready = "Socket is already connected.";
	private const string MessageUnsupportedEndPoint = "Only IP and DNS endpoints are supported.";

	/// <summary>
	/// Only a SocketTransport2 can actually connect; any other transport makes the connect methods
	/// throw.
	/// </summary>
	private readonly ITransport2 socket;
	/// <summary>
	/// Defaults to TLS 1.0 through 1.3. ValidateKeys changes a clone, so this stored object never
	/// receives the proxy validator or the filled-in server name.
	/// </summary>
	private ConnectionTarget settings;
	private readonly SessionCache sessionCache;
	/// <summary>
	/// Assigned only after a physical connect succeeds. For an IP endpoint it holds the address
	/// text, for a DNS endpoint the host as given.
	/// </summary>
	private string hostname;
	/// <summary>
	/// Stays empty until CreateKeyPair succeeds, after which further calls return early.
	/// </summary>
	private Optional<CredentialInfo> keyPair;
	private EventHandler<InformationEventArgs> handlerInformationReceived;

	#region initialization & disposing

	/// <summary>
	/// Creates empty instance of <see cref="TlsClientSocket"/>.
	/// </summary>
	public TlsClientSocket() : this((ITransport2)new SocketTransport2())
	{}


	/// <summary>
	/// Creates new client-side instance of <see cref="TlsClientSocket"/> by wrapping given physical socket.
	/// </summary>
	/// <param name="socket">Physical socket</param>
	public TlsClientSocket(Socket socket) : this((ITransport2)new SocketTransport2(socket))
	{}


	/// <summary>
	/// Both public constructors end here with a SocketTransport2, wrapping an existing Socket or
	/// none.
	/// </summary>
	internal TlsClientSocket(ITransport2 socket) : base(socket, true, Tls13Handshake.Default)
	{
		this.keyPair = default(Optional<CredentialInfo>);
		this.socket = socket;
		this.settings = new ConnectionTarget
		{
			AllowedVersions = TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12 | TlsVersion.TLS13,
		};
		// GetSessionKey on this cache returns null.
		this.sessionCache = new NullSessionCache();
	}


	#endregion


	#region protocol items management

	internal override void SetTlsSettings(ConnectionTarget value)
	{
		if (value == null)
			throw new ArgumentNullException("value");

		this.settings = value;
	}


	internal override ConnectionTarget GetTlsSettings()
	{
		return this.settings;
	}


	/// <summary>
	/// Renegotiation only logs. A first negotiation builds and checks settings, then installs them
	/// in the base class.
	/// </summary>
	internal override void ValidateKeys(bool secureRenegotiation)
	{
		if (secureRenegotiation)
		{
			Logger.Write(LogLevel.Info, "TLS", "Starting TLS renegotiation.");
		}
		else
		{
			CreateKeyPair();

			// Cloning keeps the caller's settings object unchanged by the edits below.
			ConnectionTarget _settings = settings.Clone();

			if (_settings.ConnectionEnd != TlsConnectionEnd.Client)
				throw new TlsException("TlsClientSocket only supports client-side TLS.");

			// Flag test: AllowedVersions of TLS12|SSL30 with AllowDeprecatedVersions false throws;
			// TLS12|TLS13 passes.
			if (((_settings.AllowedVersions & TlsVersion.SSL30) != 0) && !_settings.AllowDeprecatedVersions)
				throw new TlsException("SSL 3.0 has been deprecated by RFC 7568 and is prohibited by default. Use AllowDeprecatedVersions setting to override this.");

			_settings.CertificateValidator = new TlsCertificateValidatorProxy(this, _settings.CertificateValidator);

			// A server name set by the caller wins; otherwise the host name recorded at connect
			// time is used.
			if (String.IsNullOrEmpty(_settings.ServerName))
				_settings.ServerName = hostname;

			Logger.Write(LogLevel.Info, "TLS", "Starting TLS negotiation.");

			// Calls the base implementation directly, so this class's override, which only stores
			// into settings, is bypassed.
			base.SetTlsSettings(_settings);
		}
	}


	internal override ProductInfo CreateKeyChecker()
	{
		return ProtocolInfoFactory.Create();
	}


	/// <summary>
	/// True whenever the TLS 1.3 flag is present: TLS12|TLS13 gives true, TLS12 alone gives false.
	/// </summary>
	internal override bool IsEmsRequired(ConnectionTarget settings)
	{
		return (settings.AllowedVersions & TlsVersion.TLS13) != 0;
	}

	#endregion


	#region initialization

	/// <summary>
	/// Builds the ProductInfo on every call, even when a credential already exists. Only the first
	/// successful creation stores and logs the credential.
	/// </summary>
	private void CreateKeyPair()
	{
		ProductInfo info = CreateKeyChecker();

		if (keyPair.HasValue)
			return;

		CredentialInfo credential;
		try
		{
			credential = KeyCheckUtils.CreateCredential(info);
			this.keyPair = (Optional<CredentialInfo>)credential;
		}
		catch (KeyCheckException ex)
		{
			Logger.Write(LogLevel.Error, "Info", ex.Message);
			// A KeyCheckException is logged and rethrown as TlsException carrying the same
			// message.
			throw new TlsException(ex.Message);
		}

		LogWriterBase.LogKeyInfo(TraceSettings, info, new CredentialInfo?(credential), GetType(), InstanceId);
	}

	#endregion


	#region connection & negotiation

	/// <summary>
	/// Establishes a connection to a remote host.
	/// </summary>
	/// <param name="remoteEP">An <see cref="EndPoint" /> that represents the remote host.</param>
	public async Task ConnectEndPointAsync(EndPoint remoteEP)
	{
		ThrowIfDisposed();

		if (remoteEP == null)
			throw new ArgumentNullException("remoteEP");

		if (this.socket.IsConnected)
			throw new InvalidOperationException(MessageConnectedAlready);

		string hostName;
		int port;
		// An IP endpoint is used directly. A DNS endpoint is first parsed as a literal address and
		// only resolved when parsing yields null.
		IPEndPoint ep = remoteEP as IPEndPoint;
		if (ep != null)
		{
			hostName = ep.Address.ToString();
			port = ep.Port;
			CreateKeyPair();
		}
		else
		{
			DnsEndPoint dnsEP = remoteEP as DnsEndPoint;

			if (dnsEP == null)
				throw new InvalidOperationException(MessageUnsupportedEndPoint);

			hostName = dnsEP.Host;
			port = dnsEP.Port;
			ep = NetResolver.ParseEndPoint(hostName, port);
			CreateKeyPair();

			if (ep == null)
			{
				LogWriter.Write(Logger, LogLevel.Info, "Info", "Resolving '{0}'.", hostName);
				// Adapts the Begin/End DNS lookup into an awaitable task.
				IPHostEntry entry = await CompletedTasks.FromAsync<IPHostEntry>(callback => NetResolver.BeginGetHostEntry(hostName, callback), NetResolver.EndResolveHost).ConfigureAwait(false);
				ep = NetResolver.GetEndPoint(entry, port);
			}
		}

		SocketTransport2 ws = socket as SocketTransport2;
		if (ws == null)
			throw new InvalidOperationException(MessageConnectAsyncNotSupported);

		LogWriter.WriteFormat(Logger, LogLevel.Info, "Info", "Connecting to {0}:{1} using {2}.", new object[] { ep.Address, port, SocketName });

		// If the transport has no Socket yet, one is created for the resolved endpoint's address
		// family, then read again.
		Socket physicalSocket = ws.Socket;
		if (physicalSocket == null)
			ws.CreateSocket(ep.AddressFamily);

		physicalSocket = ws.Socket;
		if (physicalSocket == null)
			throw new InvalidOperationException(MessageConnectAsyncNotSupported);

		await physicalSocket.ConnectAsync(ep).ConfigureAwait(false);

		// Set only after ConnectAsync completes, so a failed connect leaves the previous value in
		// place.
		this.hostname = hostName;
		LogWriter.Write(Logger, LogLevel.Debug, "Info", "Connection established (socket #{0:X}).", physicalSocket.GetHashCode());
	}

	/// <summary>
	/// Establishes a connection to a remote host.
	/// </summary>
	/// <param name="hostname">Remote server name.</param>
	/// <param name="port">Remote port.</param>
	public async Task ConnectHostAsync(string hostname, int port)
	{
		ThrowIfDisposed();

		// Validation errors name the argument "serverName" rather than "hostname".
		ArgumentValidator.CheckNotEmpty(hostname, "serverName");
		ArgumentValidator.CheckPort(port, "port");

		DnsEndPoint dnsEP = new DnsEndPoint(hostname, port);
		// Wraps the host and port in a DnsEndPoint so resolution and connection follow the
		// endpoint path.
		await ConnectEndPointAsync(dnsEP).ConfigureAwait(false);
	}


	#region BeginConnect / EndConnect

	/// <summary>
	/// Public entry points that forward to the internal connect implementations.
	/// </summary>
	public IAsyncResult BeginConnect3(EndPoint remoteEP, AsyncCallback callback, object state) => BeginConnectCore(remoteEP, callback, state);
	public IAsyncResult BeginConnect2(string hostname, int port, AsyncCallback callback, object state) => BeginConnectCore(hostname, port, callback, state);
	public void EndConnect3(IAsyncResult ar) => EndConnectCore(ar);
	public void Connect3(EndPoint remoteEP) => ConnectCore(remoteEP);

	/// <summary>
	/// Connects to a remote host.
	/// </summary>
	/// <param name="remoteEP">An <see cref="EndPoint" /> that represents the remote host.</param>
	internal override void ConnectCore(EndPoint remoteEP)
	{
		ThrowIfDisposed();

		if (remoteEP == null)
			throw new ArgumentNullException("remoteEP");

		if (this.socket.IsConnected)
			throw new InvalidOperationException(MessageConnectedAlready);

		string hostName;
		int port;
		IPEndPoint ep = remoteEP as IPEndPoint;
		if (ep != null)
		{
			hostName = ep.Address.ToString();
			port = ep.Port;
			CreateKeyPair();
		}
		else
		{
			DnsEndPoint dnsEP = remoteEP as DnsEndPoint;

			if (dnsEP == null)
				throw new InvalidOperationException(MessageUnsupportedEndPoint);

			hostName = dnsEP.Host;
			port = dnsEP.Port;
			ep = NetResolver.ParseEndPoint(hostName, port);
			CreateKeyPair();

			if (ep == null)
			{
				LogWriter.Write(Logger, LogLevel.Info, "Info", "Resolving '{0}'.", hostName);
				ep = NetResolver.GetEndPoint(NetResolver.GetHostEntry(hostName), port);
			}
		}

		LogWriter.WriteFormat(Logger, LogLevel.Info, "Info", "Connecting to {0}:{1} using {2}.", new object[] { ep.Address, port, SocketName });

		SocketTransport2 ws = socket as SocketTransport2;
		if (ws == null)
			throw new InvalidOperationException(MessageConnectNotSupported);

		Socket physicalSocket = ws.Socket;
		if (physicalSocket == null)
			ws.CreateSocket(ep.AddressFamily);

		physicalSocket = ws.Socket;
		if (physicalSocket == null)
			throw new InvalidOperationException(MessageConnectNotSupported);

		physicalSocket.Connect(ep);

		this.hostname = hostName;
		LogWriter.Write(Logger, LogLevel.Debug, "Info", "Connection established (socket #{0:X}).", physicalSocket.GetHashCode());
	}

	/// <summary>
	/// Runs the async endpoint connect and exposes its task as an IAsyncResult that invokes
	/// callback and carries state.
	/// </summary>
	internal override IAsyncResult BeginConnectCore(EndPoint remoteEP, AsyncCallback callback, object state)
	{
		Task task = ConnectEndPointAsync(remoteEP);
		return AsyncResultUtils.ToAsyncResult(callback, state, task);
	}


	public void Connect2(string hostname, int port) => ConnectCore(hostname, port);

	internal override void ConnectCore(string hostname, int port)
	{
		ThrowIfDisposed();

		ArgumentValidator.CheckNotEmpty(hostname, "serverName");
		ArgumentValidator.CheckPort(port, "port");

		DnsEndPoint dnsEP = new DnsEndPoint(hostname, port);
		// Routes through Connect3, which reaches the endpoint-based ConnectCore.
		this.Connect3(dnsEP);
	}


	internal override IAsyncResult BeginConnectCore(string hostname, int port, AsyncCallback callback, object state)
	{
		Task task = ConnectHostAsync(hostname, port);
		return AsyncResultUtils.ToAsyncResult(callback, state, task);
	}


	internal override void EndConnectCore(IAsyncResult asyncResult)
	{
		// Completes the IAsyncResult produced by BeginConnectCore.
		AsyncResultUtils.End(asyncResult);
	}


	#endregion


	/// <summary>
	/// Caches the delegate in a static field so a new one is not allocated on each use.
	/// </summary>
	private static readonly Func<IAsyncResult, Unit> endConnectFunc = EndConnectSocket;

	private static Unit EndConnectSocket(IAsyncResult ar)
	{
		((Socket)ar.AsyncState).EndConnect(ar);
		return Unit.Default;
	}


	#endregion



	#region events

	public event EventHandler<InformationEventArgs> InformationReceived
	{
		add
		{
			// Lock-free subscribe: the combined delegate is published only if the field still
			// holds the value read; otherwise the loop retries with the newer value.
			EventHandler<InformationEventArgs> _previous, _current;

			do
			{
				_previous = this.handlerInformationReceived;
				_current = (EventHandler<InformationEventArgs>)Delegate.Combine(_previous, value);
			}
			while (_previous != System.Threading.Interlocked.CompareExchange(ref this.handlerInformationReceived, _current, _previous));
		}

		remove
		{
			// Same compare-and-swap retry as add, using Delegate.Remove.
			EventHandler<InformationEventArgs> _previous, _current;

			do
			{
				_previous = this.handlerInformationReceived;
				_current = (EventHandler<InformationEventArgs>)Delegate.Remove(_previous, value);
			}
			while (_previous != System.Threading.Interlocked.CompareExchange(ref this.handlerInformationReceived, _current, _previous));
		}
	}


	bool IInformationSource.HasSubscribers => this.handlerInformationReceived != null;

	void IInformationSource.OnInformationReceived(InformationEventArgs e)
	{
		// Copying to a local means a concurrent unsubscribe cannot null the field between the
		// check and the call.
		EventHandler<InformationEventArgs> _handler = this.handlerInformationReceived;

		if (_handler != null)
			_handler(this, e);
	}


	/// <summary>
	/// Exposes the NullSessionCache created in the constructor.
	/// </summary>
	SessionCache IInformationSource.Cache => this.sessionCache;

	#endregion


	private class NullSessionCache : SessionCache
	{
		internal override SessionKey GetSessionKey() => null;
	}
}
