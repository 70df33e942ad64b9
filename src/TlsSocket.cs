/*
 * Wraps an ITransport2 in a TLS socket that passes socket, stream and session calls to a TLS core
 * object held in _core, which can be swapped. The constructor builds either a ClassicTlsCore or a
 * Tls13Core over a lazily created channel. A single negotiate step (NegotiateClient, PrepareAsync
 * or BeginPrepare) then picks the final core through SelectCore and runs the handshake. When the
 * handshake reports a downgrade, it switches cores and replays the ClientHello. Access gates allow
 * one send and one receive in flight, a cleanup gate marks when cores are being closed, and a
 * prepare gate is shared with the classic core. Many synchronous public methods rethrow
 * TaskCanceledException from the core as TlsException.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.Compatibility;
using Rebex.Utils;
using Rebex.Utils.Functional;
using Socket = System.Net.Sockets.Socket;

public class TlsSocket : ITransport2, IConnectionStream, IAsyncSocket, IChannel, IAsyncReadWriter, IBufferedChannel, IDisposable, IAsyncDisposable, IAsyncReader, ISignatureCodec
{
	private const string NegotiateCalledTwiceMessage = "Negotiate method must be called only once.";
	private const string ChannelUnavailableMessage = "Cannot convert ISocket/ProxySocket to the IChannel, because instance of the system .NET socket is not available.";

	/// <summary>
	/// Shared across all instances and bumped with Interlocked, so each instance gets a distinct id
	/// even when constructed on several threads.
	/// </summary>
	private static int s_instanceCounter;
	private static readonly ContextBase s_defaultSocketFactory = new DefaultSocketFactory();

	/// <summary>
	/// Computed once per instance and used only in the downgrade log line.
	/// </summary>
	private readonly string _preferredVersion = TlsCipher.ToString(TlsProtocolVersion.Preferred);

	/// <summary>
	/// The constructor creates just one of these two cores. SelectCore and TryDowngrade may later
	/// create the other, switch to it or dispose one of them.
	/// </summary>
	private ClassicTlsCore _classicCore;
	private Tls13Core _tls13Core;
	private readonly IChannel _channel;
	private readonly ITransport2 _transport;
	private readonly bool _useModernCore;
	private bool _disposed;
	/// <summary>
	/// Set for the whole life of the socket except while a core is being closed. The lazy channel
	/// factory in CreateChannel checks it.
	/// </summary>
	private readonly AccessGate _cleanupGate;
	/// <summary>
	/// Set by the first SelectCore call, so a second negotiate attempt on the same instance throws.
	/// </summary>
	private readonly AccessGate _negotiateGate;
	private readonly EntryNodesFactory _entryNodesFactory;
	private readonly LogWriter2 _logWriter;
	/// <summary>
	/// The core that every forwarding member uses. It changes only through SwitchCore, which first
	/// copies settings into a different target.
	/// </summary>
	private TlsCoreBase _core;
	private readonly int _instanceId;
	private readonly string _description;
	/// <summary>
	/// Passed to the classic core through SetPrepareGate, and toggled by BeginPrepare around the
	/// start of the handshake.
	/// </summary>
	private readonly AccessGate _prepareGate;
	/// <summary>
	/// Set while a receive is in flight and cleared when it ends. A second concurrent receive fails
	/// fast instead of interleaving TLS records.
	/// </summary>
	private readonly AccessGate _receiveGate;
	private readonly AccessGate _sendGate;
	private object _tag;

	/// <summary>
	/// The public constructor takes the core choice from FeatureFlags2.UseCompatibilityMode and
	/// uses the default TLS 1.3 entry nodes.
	/// </summary>
	public TlsSocket(ITransport2 transport) : this(transport, FeatureFlags2.UseCompatibilityMode, Tls13Handshake.Default)
	{
	}

	internal TlsSocket(ITransport2 transport, bool useModernCore, EntryNodesFactory entryNodesFactory)
	{
		ArgumentValidator.CheckNotNull(transport, "socket");
		ArgumentValidator.CheckNotNull(entryNodesFactory, "tls13EntryNodesFactory");
		// The description string uses GetType().Name, so the third instance of a subclass named
		// Foo prints as "Foo(3)".
		_instanceId = Interlocked.Increment(ref s_instanceCounter);
		_description = StringFormatter.Format("{0}({1})", GetType().Name, (object)_instanceId);
		_transport = transport;
		_useModernCore = useModernCore;
		_entryNodesFactory = entryNodesFactory;
		_disposed = false;
		_cleanupGate = new AccessGate();
		// Starts in the set state. CreateChannel's factory treats a clear gate as "closing" and
		// would otherwise refuse to build a channel.
		_cleanupGate.TrySet();
		_negotiateGate = new AccessGate();
		_prepareGate = new AccessGate();
		// The channel is built before either core so that both cores, including any created later,
		// attach to the same lazy channel.
		_channel = CreateChannel(transport, _cleanupGate);

		if (useModernCore)
		{
			// Owner points the core back at this wrapper. AttachChannel must follow, because the
			// core reads and writes through the shared channel.
			_tls13Core = new Tls13Core(transport) { Owner = this };
			_tls13Core.AttachChannel(_channel);
			_core = _tls13Core;
			_logWriter = new LogWriter2(GetType(), _instanceId, (ILogger2)null);
		}
		else
		{
			_classicCore = new ClassicTlsCore(transport) { Owner = this };
			_classicCore.AttachChannel(_channel);
			_core = _classicCore;
			_logWriter = new LogWriter2(GetType(), _instanceId, (ILogger2)null);
			// Only the classic core receives the prepare gate. The TLS 1.3 core never gets it in
			// the code shown.
			_classicCore.SetPrepareGate(_prepareGate);
		}

		// Both cores log through the same writer, so TraceSettings changes apply whichever core is
		// active.
		_core.LogWriter = _logWriter;
		_receiveGate = new AccessGate();
		_sendGate = new AccessGate();
	}

	/// <summary>
	/// Wraps a fresh PlainSocket. This is also what the shared DefaultSocketFactory returns.
	/// </summary>
	public TlsSocket() : this((ITransport2)new PlainSocket())
	{
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public TlsSocket(AddressFamily addressFamily) : this()
	{
	}

	/// <summary>
	/// These checks run after the chained constructor has already wrapped the socket and built a
	/// core. A rejected socket therefore throws only after that setup work.
	/// </summary>
	public TlsSocket(Socket socket) : this((ITransport2)new PlainSocket(socket))
	{
		if (socket.SocketType != SocketType.Stream)
			throw new ArgumentException("Only stream sockets are supported.", "socket");
		if (!socket.Blocking)
			throw new ArgumentException("Non-blocking sockets are not supported.", "socket");
		if (socket.ProtocolType != ProtocolType.Tcp)
			throw new ArgumentException("Only TCP sockets are supported.", "socket");
	}

	/// <summary>
	/// Unlike the public Socket overload, this path uses SocketTransport2 and skips the stream,
	/// blocking and TCP checks.
	/// </summary>
	internal TlsSocket(Socket socket, bool useModernCore) : this((ITransport2)new SocketTransport2(socket), useModernCore, Tls13Handshake.Default)
	{
	}

	public object Tag
	{
		get => _tag;
		set => _tag = value;
	}

	/// <summary>
	/// Like most synchronous members, it checks disposal first and converts a TaskCanceledException
	/// from the core into a TlsException.
	/// </summary>
	public IAcceptedSocket Accept()
	{
		ThrowIfDisposed();
		try
		{
			return _core.Accept();
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	public bool Poll(int microSeconds, SelectMode2 mode)
	{
		ThrowIfDisposed();
		try
		{
			return _core.Poll(microSeconds, mode);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// The interface overload has no mode argument and always polls with SelectMode2.Default2.
	/// </summary>
	bool IConnectionStream.Poll(int microSeconds)
	{
		ThrowIfDisposed();
		try
		{
			return _core.Poll(microSeconds, SelectMode2.Default2);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	public int Send(byte[] buffer)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNull(buffer, "buffer");
		// TrySet fails when another send already holds the gate. The finally block clears it only
		// after the core call returns, so overlapping sends throw instead of queueing. The same
		// pattern repeats in every Send overload.
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Send(buffer);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	public int Send(byte[] buffer, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNull(buffer, "buffer");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Send(buffer, socketFlags);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	public int Send(byte[] buffer, int size, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		// The overload without an offset validates the buffer as if the offset were 0 with the
		// given size.
		ArgumentValidator.CheckBuffer(buffer, "buffer", 0, "offset", size, "size");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Send(buffer, size, socketFlags);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	public int Send(byte[] buffer, int offset, int size)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", size, "size");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Send(buffer, offset, size);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	public int Send(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckSegment(buffer, "buffer");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Send(buffer);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", size, "size");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Send(buffer, offset, size, socketFlags);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	/// <summary>
	/// Receive overloads mirror the Send overloads but use _receiveGate. A send and a receive may
	/// therefore run at the same time, but two receives may not.
	/// </summary>
	public int Receive(byte[] buffer)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNull(buffer, "buffer");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Receive(buffer);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public int Receive(byte[] buffer, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNull(buffer, "buffer");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Receive(buffer, socketFlags);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", 0, "offset", size, "size");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Receive(buffer, size, socketFlags);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public int Receive(byte[] buffer, int offset, int size)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", size, "size");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Receive(buffer, offset, size);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public int Receive(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckSegment(buffer, "buffer");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Receive(buffer);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", size, "size");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return ((ITlsCore)_core).Receive(buffer, offset, size, socketFlags);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	/// <summary>
	/// Client handshake order matters: key validation first, then SelectCore, which may swap the
	/// core and marks negotiation as done, then the handshake loop that handles downgrades.
	/// </summary>
	public void NegotiateClient()
	{
		ThrowIfDisposed();
		try
		{
			ValidateKeys(false);
			SelectCore();
			NegotiateWithDowngrade();
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// The server path skips SelectCore and negotiates on whichever core the constructor built. It
	/// clears any replayed ClientHello before negotiating.
	/// </summary>
	public void NegotiateServer()
	{
		ThrowIfDisposed();
		try
		{
			ValidateKeys(true);
			// Clears any ClientHello left from an earlier downgrade so the server core starts from
			// fresh input.
			_core.TlsSettings.PendingClientHello = null;
			_core.Negotiate();
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// Turns a failed product key check into a TlsException carrying the same message. The core is
	/// not touched when the check fails.
	/// </summary>
	internal virtual void ValidateKeys(bool isServer)
	{
		try
		{
			KeyCheckUtils.Check(CreateKeyChecker());
		}
		catch (KeyCheckException ex)
		{
			throw new TlsException(ex.Message);
		}
	}

	/// <summary>
	/// Virtual so that derived types can supply different product info to the key check.
	/// </summary>
	internal virtual ProductInfo CreateKeyChecker() => KeyCheckProvider.GetProductInfo();

	public void Flush()
	{
		ThrowIfDisposed();
		try
		{
			_core.Flush();
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	public void Connect(EndPoint remoteEP)
	{
		ThrowIfDisposed();
		try
		{
			ConnectCore(remoteEP);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// The public Connect delegates here so that derived types can override the connect step and
	/// still get the exception wrapping.
	/// </summary>
	internal virtual void ConnectCore(EndPoint remoteEP)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNull(remoteEP, "remoteEP");
		((ITlsCore)_core).Connect(remoteEP);
	}

	public void Connect(string serverName, int serverPort)
	{
		try
		{
			ConnectCore(serverName, serverPort);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// This wraps TaskCanceledException itself, and the public caller wraps again. A cancellation
	/// is converted once, at whichever layer catches it first.
	/// </summary>
	internal virtual void ConnectCore(string serverName, int serverPort)
	{
		ThrowIfDisposed();
		try
		{
			ArgumentValidator.CheckNotNullOrEmpty(serverName, "serverName");
			ArgumentValidator.CheckPort(serverPort, "serverPort");
			((ITlsCore)_core).Connect(serverName, serverPort);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// Kept only for compatibility. It checks disposal and returns null without touching the core.
	/// </summary>
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method is no longer supported and will be removed.", false)]
	public object Reset(object state)
	{
		ThrowIfDisposed();
		return null;
	}

	public void Shutdown(SocketShutdown how)
	{
		ThrowIfDisposed();
		try
		{
			_core.Shutdown(how);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	public void Close()
	{
		try
		{
			Dispose();
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// Dispose(true) runs before the flag is set, because Dispose(bool) returns early once
	/// _disposed is true.
	/// </summary>
	public void Dispose()
	{
		try
		{
			Logger.Write(LogLevel.Debug, "TLS", "Closing TLS socket.");
			Dispose(true);
			_disposed = true;
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	/// <summary>
	/// Close failures are logged at Info level and swallowed, so disposing never throws for a
	/// failing core.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
			return;
		if (_disposed)
			return;

		try
		{
			// While the gate is clear, any first use of the lazy channel during Close closes the
			// transport and yields EmptyChannel instead of opening a real channel.
			_cleanupGate.Clear();
			_core.Close();
			_cleanupGate.TrySet();

			// After a core switch the inactive core may still exist. It is closed too, but only
			// when it is not the same object as the active core, to avoid closing it twice.
			if (_classicCore != null && _core != _classicCore)
				_classicCore.Close();

			if (_tls13Core != null && _core != _tls13Core)
				_tls13Core.Close();
		}
		catch (Exception ex)
		{
			_logWriter.Write(LogLevel.Info, "Info", ex.ToString());
		}
	}

	/// <summary>
	/// Asynchronous twin of Dispose(bool), with the same gate handling and inactive-core cleanup.
	/// Exceptions are logged and swallowed as well.
	/// </summary>
	protected virtual async Task DisposeAsync(bool disposing)
	{
		if (!disposing || _disposed)
			return;

		try
		{
			_cleanupGate.Clear();
			await _core.DisposeAsync().ConfigureAwait(false);
			_cleanupGate.TrySet();

			if (_classicCore != null && _core != _classicCore)
				await _classicCore.DisposeAsync().ConfigureAwait(false);

			if (_tls13Core != null && _core != _tls13Core)
				await _tls13Core.DisposeAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logWriter.Write(LogLevel.Info, "Info", ex.ToString());
		}
	}

	/// <summary>
	/// Relies only on the flag set after Dispose, CloseAsync or DisposeAsync completes. During
	/// disposal itself the socket still counts as live.
	/// </summary>
	internal void ThrowIfDisposed()
	{
		if (_disposed)
			throw new ObjectDisposedException(GetType().Name);
	}

	/// <summary>
	/// Returns whatever socket the current core exposes, which can differ after SelectCore switches
	/// cores.
	/// </summary>
	public Socket NetSocket
	{
		get
		{
			ThrowIfDisposed();
			return _core.Socket;
		}
	}

	/// <summary>
	/// When the control socket is itself a TlsSocket, its inner transport is used, so accept calls
	/// reach the raw transport rather than another TLS wrapper.
	/// </summary>
	private static ITransport2 UnwrapTransport(ITransport2 transport)
	{
		var tlsSocket = transport as TlsSocket;
		if (tlsSocket != null)
		{
			transport = tlsSocket._transport;
			if (transport == null)
				throw new InvalidOperationException("Control socket is not connected.");
		}
		return transport;
	}

	/// <summary>
	/// Accept and disconnect helpers work only when the transport implements IAsyncSocket and the
	/// active core is a ClassicTlsCore. Otherwise they throw NotSupportedException.
	/// </summary>
	private IAsyncSocket GetAsyncSocket()
	{
		var asyncSocket = _transport as IAsyncSocket;
		if (asyncSocket == null || !(_core is ClassicTlsCore))
			throw new NotSupportedException("This functionality is not supported by this socket type.");
		return asyncSocket;
	}

	/// <summary>
	/// Setting this before negotiating is preserved across a core switch because CopySettings
	/// carries Timeout into the new core.
	/// </summary>
	public int Timeout
	{
		get
		{
			ThrowIfDisposed();
			return _core.Timeout;
		}
		set
		{
			ThrowIfDisposed();
			_core.Timeout = value;
		}
	}

	internal int SendBufferSize
	{
		get
		{
			ThrowIfDisposed();
			return _core.SendBufferSize;
		}
		set
		{
			ThrowIfDisposed();
			_core.SendBufferSize = value;
		}
	}

	internal int ReceiveBufferSize
	{
		get
		{
			ThrowIfDisposed();
			return _core.ReceiveBufferSize;
		}
		set
		{
			ThrowIfDisposed();
			_core.ReceiveBufferSize = value;
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			ThrowIfDisposed();
			return _core.LocalEndPoint;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			ThrowIfDisposed();
			return _core.RemoteEndPoint;
		}
	}

	public ProtocolSettings ProtocolParameters
	{
		get
		{
			ThrowIfDisposed();
			return _core.ProtocolParameters;
		}
	}

	public bool IsConnected
	{
		get
		{
			ThrowIfDisposed();
			return _core.IsConnected;
		}
	}

	public TlsSessionCache Session
	{
		get
		{
			ThrowIfDisposed();
			return _core.Session;
		}
	}

	public TlsCipher Cipher
	{
		get
		{
			ThrowIfDisposed();
			return _core.Cipher;
		}
	}

	public string ServerName
	{
		get
		{
			ThrowIfDisposed();
			return _core.ServerName;
		}
	}

	public CertificateChain BytesSent
	{
		get
		{
			ThrowIfDisposed();
			return _core.BytesSent;
		}
	}

	public CertificateChain BytesReceived
	{
		get
		{
			ThrowIfDisposed();
			return _core.BytesReceived;
		}
	}

	public bool IsSecure
	{
		get
		{
			ThrowIfDisposed();
			return _core.IsSecure;
		}
	}

	public TlsConnectionEnd ConnectionEnd
	{
		get
		{
			ThrowIfDisposed();
			return _core.ConnectionEnd;
		}
	}

	public PeerInfo PeerState
	{
		get
		{
			ThrowIfDisposed();
			return _core.PeerState;
		}
	}

	/// <summary>
	/// Routed through virtual Get/SetTlsSettings so that derived types can intercept settings. The
	/// value lives in the current core and is copied on each switch.
	/// </summary>
	public ConnectionTarget SecurityParams
	{
		get
		{
			ThrowIfDisposed();
			return GetTlsSettings();
		}
		set
		{
			ThrowIfDisposed();
			SetTlsSettings(value);
		}
	}

	internal virtual void SetTlsSettings(ConnectionTarget settings) => _core.TlsSettings = settings;

	internal virtual ConnectionTarget GetTlsSettings() => _core.TlsSettings;

	public ILogger2 TraceSettings
	{
		get
		{
			ThrowIfDisposed();
			return _logWriter.Logger;
		}
		set
		{
			ThrowIfDisposed();
			_logWriter.Logger = value;
		}
	}

	/// <summary>
	/// Every instance returns the same static factory, which creates plain-socket TlsSocket
	/// instances.
	/// </summary>
	public ContextBase SocketFactory
	{
		get
		{
			ThrowIfDisposed();
			return s_defaultSocketFactory;
		}
	}

	/// <summary>
	/// Settings are copied only into a different core. Passing the current core just reassigns it.
	/// </summary>
	private void SwitchCore(TlsCoreBase newCore)
	{
		if (newCore != _core)
			CopySettings(newCore);
		_core = newCore;
	}

	/// <summary>
	/// Copies timeout, buffer sizes, TLS settings, log writer and callbacks from the current core
	/// into the target, so a newly created or switched-to core behaves like the old one.
	/// </summary>
	private void CopySettings(ITlsCore target)
	{
		int timeout = _core.Timeout;
		target.Timeout = timeout;

		int sendBufferSize = _core.SendBufferSize;
		if (sendBufferSize != timeout)
			target.SendBufferSize = sendBufferSize;

		int receiveBufferSize = _core.ReceiveBufferSize;
		if (receiveBufferSize != timeout)
			target.ReceiveBufferSize = receiveBufferSize;

		// The TLS settings object is assigned directly, so any later PendingClientHello set
		// through either core's settings appears in both.
		target.TlsSettings = _core.TlsSettings;
		target.LogWriter = _core.LogWriter;
		target.Callbacks = _core.Callbacks;
	}

	/// <summary>
	/// Builds the context used by the EMS branch of SelectCore. It combines the shared channel, raw
	/// transport, this wrapper and the entry nodes factory with the shared log writer.
	/// </summary>
	private ChannelContext CreateChannelContext() => new ChannelContext(new HandshakeChannelFactory(_channel, _transport, this, _entryNodesFactory), _logWriter);

	/// <summary>
	/// RequireEms counts only when TLS 1.3 is among the enabled versions. With TLS 1.3 disabled,
	/// this returns false whatever RequireEms says.
	/// </summary>
	internal virtual bool IsEmsRequired(ConnectionTarget settings)
	{
		if (TlsVersionExtensions.HasVersion(settings, TlsVersion.TLS13))
			return settings.RequireEms;
		return false;
	}

	/// <summary>
	/// True when the active core also implements IChannel.
	/// </summary>
	internal bool UsesModernTransport
	{
		get => _core is IChannel;
	}

	public int Ttl
	{
		get
		{
			ThrowIfDisposed();
			return _core.Ttl;
		}
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("SessionID property has been deprecated and will be removed. Use the Session property instead.", true)]
	public string SessionId
	{
		get
		{
			ThrowIfDisposed();
			return _core.SessionId;
		}
	}

	internal LogWriter2 Logger
	{
		get => _logWriter;
	}

	internal int InstanceId
	{
		get => _instanceId;
	}

	/// <summary>
	/// Returns the "TypeName(id)" string built once in the constructor.
	/// </summary>
	public override string ToString() => _description;

	/// <summary>
	/// The instance id is unique per process, so hash codes spread evenly.
	/// </summary>
	public override int GetHashCode() => _instanceId;

	public async Task CloseAsync()
	{
		await DisposeAsync(true).ConfigureAwait(false);
		_disposed = true;
	}

	/// <summary>
	/// Performs a full close rather than a half shutdown of one direction.
	/// </summary>
	public async Task ShutdownAsync()
	{
		await CloseAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Sets the disposed flag only after the asynchronous cleanup has finished.
	/// </summary>
	async ValueTask IAsyncDisposable.DisposeAsync()
	{
		await DisposeAsync(true).ConfigureAwait(false);
		_disposed = true;
	}

	/// <summary>
	/// The Begin/End connect pairs go through virtual Core methods, so derived types can hook
	/// connecting in both the synchronous and asynchronous forms.
	/// </summary>
	public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state) => BeginConnectCore(remoteEP, callback, state);

	internal virtual IAsyncResult BeginConnectCore(EndPoint remoteEP, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNull(remoteEP, "remoteEP");
		return ((ITlsCore)_core).BeginConnect(remoteEP, callback, state);
	}

	public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state) => BeginConnectCore(serverName, serverPort, callback, state);

	internal virtual IAsyncResult BeginConnectCore(string serverName, int serverPort, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckNotNullOrEmpty(serverName, "serverName");
		ArgumentValidator.CheckPort(serverPort, "serverPort");
		return ((ITlsCore)_core).BeginConnect(serverName, serverPort, callback, state);
	}

	public void EndConnect2(IAsyncResult asyncResult) => EndConnectCore(asyncResult);

	internal virtual void EndConnectCore(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		_core.EndConnect2(asyncResult);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public IAsyncResult BeginAcceptSocket(ITransport2 controlSocket, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		// Hook that runs before the async socket is looked up. It does nothing here and exists for
		// derived types.
		OnBeforeAccept();
		IAsyncSocket asyncSocket = GetAsyncSocket();
		controlSocket = UnwrapTransport(controlSocket);
		return asyncSocket.BeginAcceptSocket(controlSocket, callback, state);
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public EndPoint EndGetEndPoint(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		OnBeforeAccept();
		return GetAsyncSocket().EndGetEndPoint(asyncResult);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		OnBeforeDisconnect();
		return GetAsyncSocket().BeginDisconnect(callback, state);
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public ITransport2 EndAcceptSocket(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		OnBeforeDisconnect();
		// The accepted transport is wrapped in a new TlsSocket through the public constructor, so
		// its core choice follows FeatureFlags2.
		return new TlsSocket(GetAsyncSocket().EndAcceptSocket(asyncResult));
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public EndPoint GetPeerEndPoint(ITransport2 controlSocket)
	{
		ThrowIfDisposed();
		OnBeforeAccept();
		try
		{
			IAsyncSocket asyncSocket = GetAsyncSocket();
			controlSocket = UnwrapTransport(controlSocket);
			return asyncSocket.GetPeerEndPoint(controlSocket);
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public ITransport2 AcceptSocket()
	{
		ThrowIfDisposed();
		OnBeforeDisconnect();
		try
		{
			return new TlsSocket(GetAsyncSocket().AcceptSocket());
		}
		catch (TaskCanceledException ex)
		{
			throw TlsException.Wrap(ex);
		}
	}

	internal virtual void OnBeforeAccept()
	{
	}

	internal virtual void OnBeforeDisconnect()
	{
	}

	public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", size, "size");
		// The gate taken here stays set until EndSend. If EndSend is never called, every later
		// send throws "in progress".
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		return _core.BeginSend(buffer, offset, size, socketFlags, callback, state);
	}

	public int EndSend(IAsyncResult asyncResult)
	{
		try
		{
			ThrowIfDisposed();
			return _core.EndSend(asyncResult);
		}
		finally
		{
			// Cleared in finally, so the gate is released even when EndSend throws or the socket
			// was disposed in between.
			_sendGate.Clear();
		}
	}

	public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", size, "size");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		return _core.BeginReceive(buffer, offset, size, socketFlags, callback, state);
	}

	/// <summary>
	/// Unlike EndSend, the disposal check runs before the try. A disposed socket therefore throws
	/// here and leaves the receive gate set.
	/// </summary>
	public int EndReceive(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		try
		{
			return _core.EndReceive(asyncResult);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public IAsyncResult BeginPrepare(AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		// The gate's earlier state is recorded so it can be put back exactly as it was after the
		// handshake starts.
		bool wasSet = _prepareGate.IsSet;
		Task task;
		try
		{
			// HandshakeAsync runs synchronously up to its first await. The classic core can see
			// the set gate during that part only.
			_prepareGate.TrySet();
			task = HandshakeAsync();
		}
		finally
		{
			if (wasSet)
				_prepareGate.TrySet();
			else
				_prepareGate.Clear();
		}
		// Adapts the task to the IAsyncResult pattern. Errors, including a second negotiate
		// attempt, surface from EndPrepare.
		return AsyncResultUtils.Begin(callback, state, task);
	}

	public void EndPrepare(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		AsyncResultUtils.End(asyncResult);
	}

	public async Task PrepareAsync()
	{
		await HandshakeAsync().ConfigureAwait(false);
	}

	public async Task FlushAsync()
	{
		ThrowIfDisposed();
		await _core.FlushAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Shares _receiveGate with the synchronous and Begin/End receives. An async read and a sync
	/// read cannot overlap.
	/// </summary>
	public async Task<int> ReadAsync(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckSegment(buffer, "buffer");
		if (!_receiveGate.TrySet())
			throw new InvalidOperationException("Another Receive operation is in progress.");
		try
		{
			return await _core.ReadAsync(buffer).ConfigureAwait(false);
		}
		finally
		{
			_receiveGate.Clear();
		}
	}

	public async Task<int> WriteAsync(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		ArgumentValidator.CheckSegment(buffer, "buffer");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			return await _core.WriteAsync(buffer).ConfigureAwait(false);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	/// <summary>
	/// Allowed only on the server end. It holds the send gate so that no application write
	/// interleaves with the data the core sends.
	/// </summary>
	internal async Task ServerFinishAsync()
	{
		ThrowIfDisposed();
		if (ConnectionEnd != TlsConnectionEnd.Server)
			throw new InvalidOperationException("This operation requires server-side TLS 1.3 socket.");
		if (!_sendGate.TrySet())
			throw new InvalidOperationException("Another Send operation is in progress.");
		try
		{
			await _core.ServerFinishAsync().ConfigureAwait(false);
		}
		finally
		{
			_sendGate.Clear();
		}
	}

	ISessionItem ISignatureCodec.LookupItem(SessionKey key)
	{
		ThrowIfDisposed();
		return ((ISignatureCodec)_core).LookupItem(key);
	}

	bool ISignatureCodec.ContainsItem(SessionKey key)
	{
		ThrowIfDisposed();
		return ((ISignatureCodec)_core).ContainsItem(key);
	}

	/// <summary>
	/// Forwarded to the current core viewed as ISignatureCodec. The lookup reflects whichever core
	/// SelectCore or a downgrade left active.
	/// </summary>
	public ISessionItem LookupItem(ClientRole role)
	{
		ThrowIfDisposed();
		return ((ISignatureCodec)_core).LookupItem(role);
	}

	public bool ContainsItem(ClientRole role)
	{
		ThrowIfDisposed();
		return ((ISignatureCodec)_core).ContainsItem(role);
	}

	/// <summary>
	/// Asynchronous counterpart of NegotiateClient, with the same order of key check, core
	/// selection and downgrade-aware handshake.
	/// </summary>
	private async Task HandshakeAsync()
	{
		ThrowIfDisposed();
		ValidateKeys(false);
		SelectCore();
		await DowngradeAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Asynchronous twin of NegotiateWithDowngrade. Each downgrade switches cores and awaits one
	/// more handshake round.
	/// </summary>
	private async Task DowngradeAsync()
	{
		try
		{
			Tls13Result<TlsVersion> result = await _core.HandshakeAsync().ConfigureAwait(false);
			if (result.HasValue)
				return;

			// GetValueOrDefault yields null when the error carries no exception, and the cast
			// yields null for any other exception type. Both cases then take the rethrow path.
			var downgrade = result.Error.Exception.GetValueOrDefault() as Tls13DowngradeRequiredException;
			if (downgrade == null)
				throw result.Error.Exception.Match<Exception>(ex => ex, () => new TlsException(result.Error.Message));
			if (!TryDowngrade(downgrade))
				return;

			// Waits for the pending task before retrying. FuncUtils.TryInvokeAsync is used for the
			// wait so that the retry still happens after the wait completes.
			if (!downgrade.PendingTask.IsCompleted)
				await FuncUtils.TryInvokeAsync(() => downgrade.PendingTask).ConfigureAwait(false);

			await DowngradeAsync().ConfigureAwait(false);
		}
		catch (Tls13Exception ex)
		{
			_logWriter.Write(LogLevel.Error, "TLS", ex.ToString());
			Optional<Alert> alert = ex.Tls13Alert;
			// The message is the alert's description name when the failure carries an alert,
			// otherwise the exception's message. The original exception is kept as the inner
			// exception.
			throw new TlsException(alert.Match<string>(a => TlsHelpers.GetAlertDescriptionName(a.Description), () => ex.Message), (Exception)ex);
		}
	}

	private IChannel CreateChannel(ITransport2 transport, AccessGate cleanupGate)
	{
		// Runs lazily on first use of the channel, not in the constructor. It closes over the
		// cleanup gate, so it sees the gate's state at that moment.
		Func<IChannel> factory = () =>
		{
			if (cleanupGate.IsClear)
			{
				FuncUtils.TryInvoke(new Action(transport.Close));
				return EmptyChannel.Instance;
			}

			// Precedence: a transport that is already an IChannel is used as is; a transport with
			// no socket gets the legacy SocketChannel2; otherwise the .NET socket is wrapped in
			// SocketChannel.
			var channel = transport as IChannel;
			if (channel != null)
			{
				_logWriter.Write(LogLevel.Debug, "Info", "Using modern channel transport layer.");
				return channel;
			}

			SocketExtensions.SocketResult socketResult = SocketExtensions.GetSocket(transport);
			if (!socketResult.HasSocket)
			{
				_logWriter.Write(LogLevel.Debug, "Info", "Using legacy transport layer.");
				return new SocketChannel2(transport);
			}

			Optional<Socket> socket = socketResult.Socket;
			// HasSocket was true but no socket value came back. The transport is closed before
			// throwing so it is not left open.
			if (socket.IsEmpty)
			{
				FuncUtils.TryInvoke(new Action(transport.Close));
				throw new InvalidOperationException(ChannelUnavailableMessage);
			}

			_logWriter.Write(LogLevel.Debug, "Info", "Using modern transport layer.");
			return new SocketChannel(socket.GetValue());
		};

		return ChannelExtensions.WithCleanupSuppression(new ChannelFactoryArgs(factory, ChannelFactoryKind.Lazy), cleanupGate);
	}

	/// <summary>
	/// Called at most once per instance, guarded by _negotiateGate. It fixes which core runs the
	/// client handshake and disposes the core that will not be used.
	/// </summary>
	private TlsCoreBase SelectCore()
	{
		if (!_negotiateGate.TrySet())
			throw new InvalidOperationException(NegotiateCalledTwiceMessage);

		ConnectionTarget settings = _core.TlsSettings;
		// With EMS required, the active core becomes a ChannelContext. The classic core is
		// disposed and a Tls13Core is kept so that TryDowngrade can switch to it.
		if (IsEmsRequired(settings))
		{
			_logWriter.Write(LogLevel.Debug, "TLS", "Using TLS 1.3 core.");
			ChannelContext context = CreateChannelContext();
			SwitchCore(context);
			if (_classicCore != null)
			{
				_classicCore.Dispose();
				_classicCore = null;
			}
			if (_tls13Core == null)
				CreateTls13Core();
		}
		else if (_useModernCore)
		{
			_logWriter.Write(LogLevel.Debug, "TLS", "Using TLS 1.2 core.");
			if (_tls13Core == null)
				CreateTls13Core();
			SwitchCore(_tls13Core);
			if (_classicCore != null)
			{
				_classicCore.Dispose();
				_classicCore = null;
			}
		}
		else
		{
			_logWriter.Write(LogLevel.Debug, "TLS", "Using classic TLS core.");
			if (_classicCore == null)
				CreateClassicCore();
			SwitchCore(_classicCore);
			if (_tls13Core != null)
			{
				_tls13Core.Dispose();
				_tls13Core = null;
			}
		}

		return _core;
	}

	/// <summary>
	/// Runs the handshake and, when the peer demands another version, switches core and recurses
	/// once per downgrade. Any other error is thrown as its exception, or as a TlsException with
	/// its message when it has none. Tls13 failures are rethrown as TlsException named after the
	/// alert, or the message when there is no alert.
	/// </summary>
	private void NegotiateWithDowngrade()
	{
		try
		{
			Tls13Result<TlsVersion> result = _core.Handshake();
			if (result.HasValue)
				return;

			var downgrade = result.Error.Exception.GetValueOrDefault() as Tls13DowngradeRequiredException;
			if (downgrade == null)
				throw result.Error.Exception.Match<Exception>(ex => ex, () => new TlsException(result.Error.Message));
			if (!TryDowngrade(downgrade))
				return;

			// Blocks the calling thread until the pending task finishes, then starts a new
			// handshake on the switched core.
			if (!downgrade.PendingTask.IsCompleted)
				FuncUtils.TryInvokeAsync(() => downgrade.PendingTask).Wait();

			NegotiateWithDowngrade();
		}
		catch (Tls13Exception ex)
		{
			_logWriter.Write(LogLevel.Error, "TLS", ex.ToString());
			Optional<Alert> alert = ex.Tls13Alert;
			throw new TlsException(alert.Match<string>(a => TlsHelpers.GetAlertDescriptionName(a.Description), () => ex.Message), (Exception)ex);
		}
	}

	private bool TryDowngrade(Tls13DowngradeRequiredException downgrade)
	{
		// The version the peer asked for must be a TLS 1.x version and enabled in the current
		// settings. Otherwise the handshake fails with a fatal protocol_version alert.
		ProtocolVersion3 version = downgrade.HandshakeOptions;
		TlsCoreBase previousCore = _core;
		bool fromServer = downgrade.EndPointRole == EndPointRole.Server;

		if (!TlsHelpers.IsTls1Version(version) || !TlsVersionExtensions.HasVersion(_core.TlsSettings, TlsVersionMap.ToTlsVersion(version)))
		{
			LogWriter.WriteLazy(_logWriter, LogLevel.Error, "TLS", new Func<string>(downgrade.ToString));
			throw new TlsException(
				AlertLevel.Fatal,
				AlertDescription3.ProtocolVersion,
				StringFormatter.Format(
					fromServer
						? "Server is trying to use {0} protocol that is not enabled at the client."
						: "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.",
					TlsHelpers.GetTlsVersionDisplayName(version)),
				(Exception)downgrade);
		}

		// The switch copies settings before the old core is disposed. Disposal is not awaited;
		// ObserveExceptions keeps its failures from going unobserved.
		SwitchCore(_tls13Core);
		ValueTask disposing = previousCore.DisposeAsync();
		TaskExtensions.ObserveExceptions(disposing.AsTask());

		string requestedVersion = TlsCipher.ToString(TlsVersionMap.ToSuite(downgrade.HandshakeOptions));
		LogWriter.WriteFormat(_logWriter, LogLevel.Info, "TLS", "Preferred TLS version: {0}, {1} is asking for {2}.", new object[] { _preferredVersion, fromServer ? "server" : "client", requestedVersion });

		// Stores the raw ClientHello and replay data in the settings, so the next handshake round
		// on the new core continues from the bytes already exchanged instead of starting over.
		_core.TlsSettings.PendingClientHello = new ClientHelloState(downgrade.ClientHelloRawData, downgrade.ReplayReceivedData);
		// Every path that reaches this point returns true, so the callers' false branch is never
		// taken from here.
		return true;
	}

	/// <summary>
	/// A core created after construction gets the same owner and channel as the one the constructor
	/// built, and starts with the active core's settings.
	/// </summary>
	private void CreateTls13Core()
	{
		_tls13Core = new Tls13Core(_transport) { Owner = this };
		_tls13Core.AttachChannel(_channel);
		CopySettings(_tls13Core);
	}

	private void CreateClassicCore()
	{
		_classicCore = new ClassicTlsCore(_transport) { Owner = this };
		_classicCore.AttachChannel(_channel);
		_classicCore.SetPrepareGate(_prepareGate);
		CopySettings(_classicCore);
	}

	/// <summary>
	/// Like the internal constructor, but throws ArgumentNullException on a null transport and
	/// defaults to the classic core.
	/// </summary>
	internal static TlsSocket Create(ITransport2 transport, bool useModernCore = false)
	{
		if (transport == null)
			throw new ArgumentNullException("socket");
		return new TlsSocket(transport, useModernCore, Tls13Handshake.Default);
	}

	private class DefaultSocketFactory : ContextBase
	{
		public ITransport2 CreateSocket() => new TlsSocket();
	}
}
