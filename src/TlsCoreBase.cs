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
	public virtual bool IsSecure => false;

	public virtual TlsSessionCache Session => null;

	public virtual TlsCipher Cipher => TlsCipher.None;

	public virtual string ServerName => _tlsSettings.ServerName;

	public virtual CertificateChain BytesSent => null;

	public virtual CertificateChain BytesReceived => null;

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

	#endregion

	#region synchronous send and receive

	public int Send(byte[] buffer) => Send(buffer, 0, buffer.Length, SocketFlags.None);

	public int Send(byte[] buffer, SocketFlags socketFlags) => Send(buffer, 0, buffer.Length, socketFlags);

	public int Send(byte[] buffer, int size, SocketFlags socketFlags) => Send(buffer, 0, size, socketFlags);

	public int Send(byte[] buffer, int offset, int size) => Send(buffer, offset, size, SocketFlags.None);

	public int Send(ArraySegment<byte> buffer) => Send(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

	public virtual int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags) => _transport.Send(buffer, offset, size, socketFlags);

	public int Receive(byte[] buffer) => Receive(buffer, 0, buffer.Length, SocketFlags.None);

	public int Receive(byte[] buffer, SocketFlags socketFlags) => Receive(buffer, 0, buffer.Length, socketFlags);

	public int Receive(byte[] buffer, int size, SocketFlags socketFlags) => Receive(buffer, 0, size, socketFlags);

	public int Receive(byte[] buffer, int offset, int size) => Receive(buffer, offset, size, SocketFlags.None);

	public int Receive(ArraySegment<byte> buffer) => Receive(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

	public virtual int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags) => _transport.Receive(buffer, offset, size, socketFlags);

	/// <summary>
	/// Nothing is buffered on the plaintext path, so there is nothing to push out.
	/// </summary>
	public virtual void Flush()
	{
	}

	public virtual void Shutdown(SocketShutdown how) => _transport.Shutdown(how);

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

	public virtual Task<int> ReadAsync(ArraySegment<byte> buffer) => GetChannel().ReadAsync(buffer);

	public virtual Task<int> WriteAsync(ArraySegment<byte> buffer) => GetChannel().WriteAsync(buffer);

	/// <summary>
	/// Ends the sending side of the channel.
	/// </summary>
	public virtual Task FlushAsync() => GetChannel().FlushAsync();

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
		_channel?.Dispose();
	}

	public void Dispose() => Close();

	public virtual ValueTask DisposeAsync()
	{
		return _channel != null ? _channel.DisposeAsync() : default(ValueTask);
	}

	#endregion
}
