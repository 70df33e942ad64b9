/*
 * Implements an abstract HTTP/1.1 client session that sends one request at a time over a reusable
 * connection and handles authentication, 100-continue and retries. A caller first calls
 * StartRequest (or StartGetRequest), may then call SetRequestStream, and then calls GetResponse or
 * GetResponseAsync. GetResponseAsync connects through ConnectAsync, using a transport from the
 * subclass's CreateConnectionAsync, builds the header block in CreateRequestBuffer, sends the body
 * and reads an HttpResponse, looping on connection loss and 401 challenges. The channel and
 * connection fields are set and cleared together, and a null channel makes the next ConnectAsync
 * open a fresh connection. A non-null path marks a request in progress, and GetResponseAsync
 * always clears it when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Utils.Functional;

/// <summary>
/// Derived classes supply the transport through CreateConnectionAsync and can hook connection
/// setup, cached pre-authentication, credential selection, retry classification and exception
/// creation through the virtual members below.
/// </summary>
internal abstract class HttpConnectionBase : IAsyncDisposable, IHttpSession
{
	private const string DefaultUserAgent = "Rebex Web Client";

	/// <summary>
	/// Written once, after the last chunk, when the body is sent in chunked mode by
	/// SendRequestBodyAsync.
	/// </summary>
	[SensitiveData]
	private static ByteSegment<byte> chunkTerminator = (ByteSegment<byte>)new byte[] { 48, 13, 10, 13, 10 };

	/// <summary>
	/// These delegates are created once and receive the connection as the state argument, so each
	/// write reuses the same delegate instead of allocating a closure.
	/// </summary>
	private static readonly Func<byte[], int, object, Task> writeBytesCallback = WriteBytes;
	private static readonly Func<ArraySegment<byte>, object, Task> writeSegmentCallback = WriteSegment;
	private static readonly Action<string, string, object> writeHeaderCallback = WriteHeader;
	private readonly Func<ArraySegment<byte>, object, Task> writeChunkCallback = WriteChunk;

	/// <summary>
	/// Incremented atomically in the constructor, so every instance gets a distinct SessionId,
	/// starting at 1, that appears in log messages.
	/// </summary>
	private static int sessionIdCounter;
	private readonly int sessionId;
	private readonly string scheme;
	private readonly string host;
	private readonly int port;
	/// <summary>
	/// Non-null from StartRequest until GetResponseAsync finishes; it also serves as the request
	/// target on the request line.
	/// </summary>
	private string path;
	private HeaderCollection headers;
	/// <summary>
	/// Null means the request has no body. After a non-buffered body has been sent, it is replaced
	/// with Stream.Null, which tells GetResponseAsync that the body cannot be sent again.
	/// </summary>
	private Stream requestStream;
	private bool requestStreamIsChunked;
	/// <summary>
	/// Null means the length is unknown. SetRequestStream turns negative lengths into null.
	/// </summary>
	private long? requestStreamLength;
	private Action<int> progressCallback;
	private ProtocolConnection connection;
	/// <summary>
	/// Becomes true at the first connection and never goes back to false. It selects the
	/// "Reconnecting" log text and backs IsReconnecting.
	/// </summary>
	private bool hasConnected;
	private bool isAuthenticated;
	/// <summary>
	/// Set on every new connection and before each authentication round. CreateRequestBuffer needs
	/// it together with ExpectContinue before it adds an Expect header.
	/// </summary>
	private bool mayExpectContinue;
	/// <summary>
	/// The per-send decision made by CreateRequestBuffer. It controls whether the body waits for an
	/// interim response.
	/// </summary>
	private bool expectContinue;
	/// <summary>
	/// Reset by CreateRequestBuffer for each send, so a body goes out at most once per attempt even
	/// though several code paths may try to send it.
	/// </summary>
	private bool bodySent;
	private int timeout;
	/// <summary>
	/// Counts requests sent on the current connection and is reset to 0 whenever ConnectAsync opens
	/// a new one.
	/// </summary>
	private int requestCount;
	private readonly Encoding encoding;
	private readonly LogWriter2 logger;
	private Func<bool> allowSensitiveLog;
	private CancellationTokenSource cancellationSource;
	/// <summary>
	/// Running byte total passed to the progress callback. It is reset before and after each body.
	/// </summary>
	private int bytesSent;
	private IChannel channel;
	private bool? keepAliveOverride;
	private bool skipDiagnostics;
	private AuthMethods allowedAuthMethods;
	private AuthMethods serverAuthMethods;
	private bool authenticationEnabled;
	private bool credentialsAllowed;
	private bool preAuthenticate;
	private bool useDefaultCredentials;
	private bool expectContinueEnabled;
	private string userName;
	private string password;
	private DecompressionMethods automaticDecompression;
	private string method;
	private int readChunkSize;
	private string userAgent;
	/// <summary>
	/// When true, Content-Length is forced to 0 and the body is skipped. GetResponseAsync uses this
	/// to probe for an authentication challenge.
	/// </summary>
	private bool zeroLengthBody;

	/// <summary>
	/// May return either an IChannel or a socket-based transport. ConnectAsync adapts the latter
	/// into a channel.
	/// </summary>
	protected abstract Task<ITransport2> CreateConnectionAsync();

	protected LogWriter2 Logger
	{
		get { return logger; }
	}

	public void ConfigureLogging(ILogger2 logger)
	{
		ConfigureLogging(logger, null);
	}

	public void ConfigureLogging(ILogger2 logger, Func<bool> allowSensitiveLogCallback)
	{
		this.logger.Target = logger;
		// A null callback is replaced with FuncUtils.False, so SendBufferAsync can invoke
		// allowSensitiveLog without a null check.
		allowSensitiveLog = allowSensitiveLogCallback ?? FuncUtils.False;
	}

	public bool IsCanceled
	{
		// Returns false while no cancellation source has been set.
		get { return cancellationSource != null && cancellationSource.IsCancellationRequested; }
	}

	public CancellationTokenSource CancellationSource
	{
		get { return cancellationSource; }
	}

	public void SetCancellationSource(CancellationTokenSource cts)
	{
		// Passing null installs a fresh, uncanceled source.
		cancellationSource = cts ?? new CancellationTokenSource();
	}

	public bool? KeepAliveOverride
	{
		get { return keepAliveOverride; }
		set { keepAliveOverride = value; }
	}

	public bool SkipDiagnostics
	{
		get { return skipDiagnostics; }
		set { skipDiagnostics = value; }
	}

	public int SessionId
	{
		get { return sessionId; }
	}

	protected ProtocolConnection ActiveConnection
	{
		get { return connection; }
	}

	public AuthMethods AllowedAuthMethods
	{
		get { return allowedAuthMethods; }
		set { allowedAuthMethods = value; }
	}

	public AuthMethods ServerAuthMethods
	{
		get { return serverAuthMethods; }
		private set { serverAuthMethods = value; }
	}

	public bool AuthenticationEnabled
	{
		get { return authenticationEnabled; }
		set { authenticationEnabled = value; }
	}

	public bool CredentialsAllowed
	{
		get { return credentialsAllowed; }
		set { credentialsAllowed = value; }
	}

	public bool PreAuthenticate
	{
		get { return preAuthenticate; }
		set { preAuthenticate = value; }
	}

	public bool UseDefaultCredentials
	{
		get { return useDefaultCredentials; }
		set { useDefaultCredentials = value; }
	}

	public bool ExpectContinue
	{
		get { return expectContinueEnabled; }
		set { expectContinueEnabled = value; }
	}

	public string UserName
	{
		get { return userName; }
		set { userName = value; }
	}

	public string Password
	{
		get { return password; }
		set { password = value; }
	}

	public string ContentType
	{
		get { return headers["Content-Type"]; }
		set { headers["Content-Type"] = value; }
	}

	public string Connection
	{
		get { return headers["Connection"]; }
		set { headers["Connection"] = value; }
	}

	public DecompressionMethods AutomaticDecompression
	{
		get { return automaticDecompression; }
		set { automaticDecompression = value; }
	}

	/// <summary>
	/// Reads the request's Connection header, not the response's. When the header is absent the
	/// connection counts as keep-alive, "Keep-Alive" matches because the comparison ignores case,
	/// and "close" gives false.
	/// </summary>
	internal bool IsKeepAlive
	{
		get
		{
			string connection = headers["Connection"];

			return connection == null || string.Equals(connection, "keep-alive", StringComparison.OrdinalIgnoreCase);
		}
	}

	public string Method
	{
		get { return method; }
		set { method = value; }
	}

	public HeaderCollection Headers
	{
		get { return headers; }
		set { headers = value; }
	}

	/// <summary>
	/// Reports whether a connection has ever been made, so it stays true while the current
	/// connection is still open.
	/// </summary>
	public bool IsReconnecting
	{
		get { return hasConnected; }
	}

	public bool IsAuthenticated
	{
		get { return isAuthenticated; }
	}

	public int Timeout
	{
		get { return timeout; }
		// Pushes the new value to the live connection at once. When there is no connection, the
		// value is only stored.
		set
		{
			timeout = value;
			if (connection != null)
				connection.SetTimeout(value);
		}
	}

	public int ReadChunkSize
	{
		get { return readChunkSize; }
		set { readChunkSize = value; }
	}

	public string UserAgent
	{
		get { return userAgent; }
		set { userAgent = value; }
	}

	protected bool IsSecure
	{
		// Depends on the scheme alone. CreateRequestBuffer uses it to decide whether the port is
		// the default one and can be left out of the Host header.
		get { return scheme.Equals("https", StringComparison.OrdinalIgnoreCase); }
	}

	public bool ZeroLengthBody
	{
		get { return zeroLengthBody; }
		set { zeroLengthBody = value; }
	}

	public string Host
	{
		get { return host; }
	}

	public int Port
	{
		get { return port; }
	}

	public string Path
	{
		get { return path; }
	}

	protected CancellationToken CancellationToken
	{
		// Falls back to CancellationToken.None when no source exists, so writes are then not
		// cancellable.
		get
		{
			if (cancellationSource != null)
				return cancellationSource.Token;
			return System.Threading.CancellationToken.None;
		}
	}

	public void Log(LogLevel level, string area, string message, byte[] data, int offset, int length)
	{
		logger.Write(level, area, message, data, offset, length);
	}

	public void Log(LogLevel level, string area, string message, params object[] args)
	{
		LogWriter.Write(logger, level, area, message, args);
	}

	/// <summary>
	/// Sets the defaults for every session: GET, the default user agent, a ReadChunkSize of 350, a
	/// 120000 ms timeout and ASCII encoding for header text.
	/// </summary>
	protected HttpConnectionBase(Uri uri)
	{
		sessionId = Interlocked.Increment(ref sessionIdCounter);
		logger = new LogWriter2(null, null, null);
		allowSensitiveLog = FuncUtils.False;
		scheme = uri.Scheme;
		host = NetResolver.GetHost(uri);
		port = uri.Port;
		headers = new HeaderCollection();
		Method = "GET";
		UserAgent = DefaultUserAgent;
		ReadChunkSize = 350;
		timeout = 120000; // 2 minutes
		encoding = TextEncodings.Ascii;
		bytesSent = 0;
	}

	/// <summary>
	/// Hands over the live connection without closing it and clears both fields, so the next
	/// ConnectAsync opens a new one. It throws when nothing is connected.
	/// </summary>
	protected ProtocolConnection DetachConnection()
	{
		ProtocolConnection detached = connection;
		if (detached == null)
			throw new InvalidOperationException("Not connected.");

		connection = null;
		channel = null;

		return detached;
	}

	public void ThrowIfCanceled()
	{
		// Uses the OperationFailure kind, which IsCancellationException later recognizes when it
		// logs the failure as a cancellation.
		if (IsCanceled)
			throw new HttpException("Operation was canceled.", HttpErrorKind.OperationFailure);
	}

	public void Abort()
	{
		TaskExtensions.WaitRethrowFirst(AbortAsync());
	}

	/// <summary>
	/// Cancels first, so any write in progress fails in WriteDataAsync, and then disposes a local
	/// copy of the channel in case another path nulls the field meanwhile. The channel and
	/// connection fields themselves are left in place.
	/// </summary>
	public async Task AbortAsync()
	{
		cancellationSource.Cancel();
		IChannel activeChannel = channel;
		if (activeChannel == null)
			return;

		try
		{
			if (LogWriter.IsEnabled(logger, LogLevel.Debug))
				Log(LogLevel.Debug, "HTTP", "HTTP request was canceled. Aborting HTTP session ({0}).", SessionId);
			await activeChannel.DisposeAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			Log(LogLevel.Info, "HTTP", "Error while closing socket of canceled HTTP session ({0}): {1}", SessionId, ex);
		}
	}

	public void Release()
	{
		// Any exception thrown during disposal is swallowed here.
		try
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		catch
		{
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Disposes the transport asynchronously, then runs the synchronous path with disposing set
		// to false, which returns early. Exceptions are swallowed.
		try
		{
			await DisposeAsyncCore().ConfigureAwait(false);
			Dispose(false);
			GC.SuppressFinalize(this);
		}
		catch
		{
		}
	}

	public void Close()
	{
		TaskExtensions.WaitRethrowFirst(CloseAsync());
	}

	/// <summary>
	/// Only flushes pending output; disposing the channel is left to the disposal methods. A flush
	/// error is logged, not thrown.
	/// </summary>
	public async Task CloseAsync()
	{
		if (channel == null)
			return;

		if (LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "Closing HTTP session ({0}).", SessionId);

		try
		{
			await channel.FlushAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			Log(LogLevel.Error, "HTTP", "Error while closing socket of HTTP session ({0}): {1}", SessionId, ex);
		}
	}

	public bool IsConnectionAlive()
	{
		Task<bool> task = IsConnectionAliveAsync();
		TaskExtensions.WaitRethrowFirst(task);
		return task.Result;
	}

	/// <summary>
	/// Returns false when there is no channel or the session is canceled. A true result from
	/// PollAsync is also treated as not alive. Socket, TLS and disposal exceptions are logged at
	/// Debug level and any other exception at Error level; in both cases the transport is disposed
	/// so the next ConnectAsync starts over.
	/// </summary>
	public async Task<bool> IsConnectionAliveAsync()
	{
		if (channel == null || IsCanceled)
			return false;

		try
		{
			if (await connection.PollAsync(false).ConfigureAwait(false))
				return false;
			return !connection.IsClosed;
		}
		catch (Exception ex)
		{
			LogLevel level = ex is SocketException || ex is TlsException || ex is ObjectDisposedException ? LogLevel.Debug : LogLevel.Error;
			Log(level, "HTTP", "Socket is no longer usable: {0}", ex);
		}

		await DisposeTransportAsync().ConfigureAwait(false);
		return false;
	}

	public void StartGetRequest(string path)
	{
		StartRequest("GET", path, null);
	}

	/// <summary>
	/// Only one request may be pending, because path is cleared only when GetResponseAsync ends. A
	/// null header clears the existing collection in place. A supplied collection replaces it and
	/// later receives the Host and default headers that CreateRequestBuffer adds.
	/// </summary>
	public void StartRequest(string method, string url, HeaderCollection header)
	{
		if (path != null)
			throw new InvalidOperationException("A request has already been started.");
		path = url;

		Method = method;
		requestStream = null;
		requestStreamIsChunked = false;
		requestStreamLength = null;
		progressCallback = null;

		if (header == null)
		{
			headers.Clear();
		}
		else
		{
			headers = header;
		}
	}

	/// <summary>
	/// May be called once per request. A length of -1, or any other negative value, becomes null,
	/// meaning unknown.
	/// </summary>
	public void SetRequestStream(Stream stream, bool isChunked, long? length, Action<int> progressAction)
	{
		if (stream == null)
			throw new ArgumentNullException("data");
		if (requestStream != null)
			throw new InvalidOperationException("A request stream has already been acquired.");

		requestStream = stream;
		requestStreamIsChunked = isChunked;
		requestStreamLength = length == null || length.Value < 0 ? null : length;
		progressCallback = progressAction;
	}

	public virtual void OnConnectionEstablished(bool connected)
	{
	}

	public void Connect()
	{
		TaskExtensions.WaitRethrowFirst(ConnectAsync());
	}

	/// <summary>
	/// Reuses the current connection unless IsStaleAsync reports it stale, in which case it is
	/// disposed first. A transport that is already an IChannel is used directly. A socket-based one
	/// is wrapped in SocketChannel, and any other transport is wrapped in SocketChannel2. If any
	/// step throws, the finally block disposes what was built, so no half-open channel remains.
	/// </summary>
	public async Task ConnectAsync()
	{
		bool completed = false;
		try
		{
			if (connection != null && await connection.IsStaleAsync(0).ConfigureAwait(false))
				await DisposeTransportAsync().ConfigureAwait(false);

			if (channel == null)
			{
				if (LogWriter.IsEnabled(logger, LogLevel.Info))
					Log(LogLevel.Info, "HTTP", "{0}onnecting to '{1}://{2}:{3}'...", hasConnected ? "Rec" : "C", scheme, host, port);

				if (!SkipDiagnostics)
					LogWriterBase.WriteEnvironmentInfo(Logger, KeyCheckProvider.GetDescription(), default(CredentialInfo?), null, sessionId, true);

				ITransport2 transport = await CreateConnectionAsync().ConfigureAwait(false);

				IChannel newChannel = transport as IChannel;
				IConnectionStream stream;
				if (newChannel == null)
				{
					Socket socket = null;
					SocketTransport2 socketTransport = transport as SocketTransport2;
					if (socketTransport != null)
						socket = socketTransport.GetSocket();
					else if (transport.GetType() == typeof(PlainSocket))
						socket = ((PlainSocket)transport).GetSocket();

					if (socket != null)
					{
						Log(LogLevel.Debug, "HTTP", "Creating NetSocketToChannelAdapter.");
						SocketChannel adapter = new SocketChannel(socket);
						newChannel = adapter;
						stream = adapter;
					}
					else
					{
						Log(LogLevel.Debug, "HTTP", "Creating RebexISocketToChannelAdapter.");
						SocketChannel2 adapter = new SocketChannel2(transport);
						newChannel = adapter;
						stream = adapter;
					}
				}
				else
				{
					// Prefers the transport's own IConnectionStream. Otherwise the channel is
					// cast, which throws InvalidCastException if it does not implement that
					// interface.
					stream = transport as IConnectionStream ?? (IConnectionStream)newChannel;
				}

				channel = newChannel;
				connection = new ProtocolConnection(newChannel, stream, this);
				hasConnected = true;
				mayExpectContinue = true;
				requestCount = 0;
			}

			// Called on every successful ConnectAsync, including when an existing connection is
			// reused.
			OnConnectionEstablished(true);
			completed = true;
		}
		finally
		{
			if (!completed)
				await DisposeTransportAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Checks for cancellation before each write, so an abort stops a multi-segment body between
	/// segments.
	/// </summary>
	private async ValueTask WriteDataAsync(ByteSegment<byte> data)
	{
		ThrowIfCanceled();
		await TimedWriteExtensions.WriteAsyncCancellable(channel, data, CancellationToken).ConfigureAwait(false);

		if (LogWriter.IsEnabled(logger, LogLevel.Verbose) && !logger.IsRawDataSuppressed)
			Log(LogLevel.Verbose, "HTTP", "Raw data:", data.Array, data.Offset, data.Count);
	}

	/// <summary>
	/// When the buffer holds a Basic credential and sensitive logging is not allowed, the raw dump
	/// is suppressed during the send. The headers are then rewritten into a separate buffer with
	/// Authorization masked, and that copy is logged instead.
	/// </summary>
	private async ValueTask SendBufferAsync(MemoryBuffer buffer, bool containsSecret)
	{
		if (LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "Sending request ({0} bytes).", buffer.Length);

		bool suppressRawData = containsSecret && !allowSensitiveLog();
		using (logger.SuppressRawData(suppressRawData))
		{
			await buffer.WriteToAsync(writeBytesCallback, this).ConfigureAwait(false);
		}

		if (suppressRawData && Logger.Level <= LogLevel.Verbose)
		{
			MemoryBuffer masked = new MemoryBuffer(16384);
			WriteHeaders(masked, true);
			masked.ForEachChunk(DumpRawData);
		}
	}

	/// <summary>
	/// Returns at once when ZeroLengthBody is set or the body already went out for this attempt. A
	/// MemoryBuffer can be read again on a retry. Any other stream is wrapped in a 16384-byte
	/// reader, so it can be sent only once.
	/// </summary>
	private async ValueTask SendRequestBodyAsync()
	{
		if (ZeroLengthBody || bodySent)
			return;

		MemoryBuffer buffered = requestStream as MemoryBuffer;
		IBufferConsumer<byte> source = buffered;
		if (source == null)
			source = StreamExtensions.ToReader(requestStream, 16384);
		IBufferDispatcher<byte> dispatcher = (IBufferDispatcher<byte>)source;

		string lengthInfo = requestStreamLength.HasValue ? StringFormatter.Format(" {0} bytes of", requestStreamLength.Value) : "";
		string bufferingInfo = buffered == null ? " non-buffered" : "";
		string chunkingInfo = requestStreamIsChunked ? " in chunked mode" : "";
		if (LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "Sending{0}{1} data{2}.", lengthInfo, bufferingInfo, chunkingInfo);

		bytesSent = 0;
		if (!requestStreamIsChunked)
		{
			// Non-chunked bodies are written segment by segment as they are. Chunked bodies get a
			// size line per segment, followed by the terminator.
			await dispatcher.ReadSegmentsAsync(writeSegmentCallback, this).ConfigureAwait(false);
		}
		else
		{
			await dispatcher.ReadSegmentsAsync(writeChunkCallback, this).ConfigureAwait(false);
			await WriteDataAsync(chunkTerminator).ConfigureAwait(false);
		}

		// Marks a one-shot stream as consumed, so the retry loop in GetResponseAsync stops instead
		// of sending an empty body.
		if (!(requestStream is MemoryBuffer))
			requestStream = Stream.Null;
		bodySent = true;
		bytesSent = 0;
	}

	/// <summary>
	/// SendRequestAsync asks this once per send to decide whether to reconnect and resend the
	/// header block.
	/// </summary>
	public virtual bool IsRetryableException(Exception ex)
	{
		return ex is SocketException;
	}

	/// <summary>
	/// Does nothing unless disposing is true. Close flushes before the channel is disposed and both
	/// fields are cleared.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
			return;

		Close();
		if (channel != null)
			channel.Dispose();
		channel = null;
		connection = null;
	}

	protected virtual async ValueTask DisposeAsyncCore()
	{
		await DisposeTransportAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Flushes, disposes and clears both fields. Afterwards IsConnectionAliveAsync returns false
	/// and ConnectAsync builds a new connection.
	/// </summary>
	private async ValueTask DisposeTransportAsync()
	{
		await CloseAsync().ConfigureAwait(false);
		if (channel != null)
			await channel.DisposeAsync().ConfigureAwait(false);
		channel = null;
		connection = null;
	}

	/// <summary>
	/// Connects or reuses the connection, builds the header block and sends it; the body is sent by
	/// the caller. If the send throws a retryable exception, the transport is replaced and the same
	/// buffer is sent once more. A second failure, or a non-retryable one, propagates.
	/// </summary>
	private async ValueTask SendRequestAsync(bool containsSecret)
	{
		await ConnectAsync().ConfigureAwait(false);

		if (LogWriter.IsEnabled(logger, LogLevel.Info))
			Log(LogLevel.Info, "HTTP", "Sending request: {0} {1}", Method, path);

		if (LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "PreAuthenticate: {0}{1}",
				PreAuthenticate,
				PreAuthenticate && Headers["Authorization"] == null ? " (not pre-authenticated)" : "");

		MemoryBuffer buffer = CreateRequestBuffer();
		bool sent = false;
		try
		{
			await SendBufferAsync(buffer, containsSecret).ConfigureAwait(false);
			sent = true;
		}
		catch (Exception ex)
		{
			Log(LogLevel.Debug, "HTTP", "Error while sending request: {0}", ex);
			if (!IsRetryableException(ex))
				throw;
		}

		if (!sent)
		{
			await DisposeTransportAsync().ConfigureAwait(false);
			await ConnectAsync().ConfigureAwait(false);
			await SendBufferAsync(buffer, containsSecret).ConfigureAwait(false);
		}

		requestCount++;
	}

	/// <summary>
	/// A null response means the connection ended before a response arrived. The transport is
	/// disposed so that the caller's next attempt reconnects.
	/// </summary>
	private async Task<HttpResponse> ReceiveResponseAsync()
	{
		if (channel == null)
			throw new InvalidOperationException("Not connected.");

		HttpResponse response = await HttpResponse.ReadAsync(connection, this).ConfigureAwait(false);
		if (response == null)
		{
			Log(LogLevel.Info, "HTTP", "Connection lost.");
			await DisposeTransportAsync().ConfigureAwait(false);
		}

		return response;
	}

	public HttpResponse GetResponse()
	{
		Task<HttpResponse> task = GetResponseAsync();
		TaskExtensions.WaitRethrowFirst(task);
		return task.Result;
	}

	/// <summary>
	/// Runs the request loop and returns the final response. On any failure the finally block
	/// disposes the transport, and it always clears path so that StartRequest can be called again.
	/// </summary>
	public async Task<HttpResponse> GetResponseAsync()
	{
		if (path == null)
			throw new InvalidOperationException("No request has been started.");

		bool completed = false;
		try
		{
			try
			{
				HttpResponse response = null;
				Credentials credentials = null;
				bool authComplete = false;
				string authMethod = null;
				string challenge = null;

				// Used once a 401 has recorded the server's methods. It sets Authorization up
				// front for each new request until authenticated, or on every request when
				// CredentialsAllowed is set.
				if (AuthenticationEnabled)
				{
					if (!isAuthenticated || CredentialsAllowed)
					{
						if ((AllowedAuthMethods & ServerAuthMethods) != 0)
						{
							authMethod = SelectAuthentication(null, false, out credentials, out authComplete);
							mayExpectContinue = true;
						}
					}
				}
				else if (PreAuthenticate && TryGetCredentials(out authMethod, out challenge))
				{
					if (challenge != null || authMethod == "Basic")
					{
						ServerAuthMethods = HeaderCollection.GetAuthMethod(authMethod);
						authMethod = SelectAuthentication(challenge, true, out credentials, out authComplete);
						mayExpectContinue = true;
					}
				}

				// The length is always read from a MemoryBuffer. For a non-chunked stream it is
				// read only when it was not given.
				if (requestStream != null)
				{
					if (requestStream is MemoryBuffer || (!requestStreamIsChunked && !requestStreamLength.HasValue))
						requestStreamLength = requestStream.Length;
				}

				int attempt = 0;
				while (true)
				{
					// At most three attempts are made. After a lost response, the request is
					// retried only if no body went out: a body sent on attempt 0 followed by a
					// dropped connection gives attempt 1 and an immediate ConnectionClosed error.
					// Without a body, up to three sends are tried.
					if (attempt >= 3 || (attempt > 0 && response == null && bodySent))
						throw new HttpException("Connection closed.", HttpErrorKind.ConnectionClosed);

					if (requestStream == Stream.Null)
						throw new HttpException("Unable to send request content again when stream buffering is disabled.", HttpErrorKind.OperationFailure);

					// The flag is true only for Basic, whose header holds the password, so
					// SendBufferAsync masks it in the raw log.
					await SendRequestAsync(authMethod == "Basic").ConfigureAwait(false);

					if (requestStream != null)
					{
						bool sendBody = !expectContinue;
						// With expect-continue, the body is sent without waiting when the server
						// has sent nothing yet and the connection is open. Otherwise the server's
						// response is read first.
						if (!sendBody)
							sendBody = !await connection.WaitForDataAsync(ReadChunkSize).ConfigureAwait(false) && !connection.IsClosed;
						if (sendBody)
							await SendRequestBodyAsync().ConfigureAwait(false);
					}

					response = await ReceiveResponseAsync().ConfigureAwait(false);
					if (response == null)
					{
						attempt++;
						continue;
					}

					// A 101 is returned immediately, leaving the connection attached for the
					// switched protocol.
					if (response.StatusCode == HttpStatusCode.SwitchingProtocols)
					{
						completed = true;
						return response;
					}

					// After a continue-type response, the body is sent if it was held back and the
					// next response is read. One further 100 is tolerated when expect-continue was
					// requested, and a third 100 throws a ProtocolError.
					if (response.Kind == ChallengeKind.Continue)
					{
						if (expectContinue)
							await SendRequestBodyAsync().ConfigureAwait(false);

						response = await ReceiveResponseAsync().ConfigureAwait(false);
						if (response == null)
						{
							attempt++;
							continue;
						}

						if (expectContinue && response.StatusCode == HttpStatusCode.Continue)
						{
							response = await ReceiveResponseAsync().ConfigureAwait(false);
							if (response == null)
							{
								attempt++;
								continue;
							}

							if (response.StatusCode == HttpStatusCode.Continue)
								throw CreateHttpException("Too many '100 Continue' responses.", HttpErrorKind.ProtocolError, null);
						}
					}

					bool detached = false;
					// A response that is not keep-alive detaches the connection, so the next
					// request opens a new one.
					if (!response.KeepAlive)
					{
						DetachConnection();
						detached = true;
					}

					// A zero-length probe exists to draw a challenge. A success reply means the
					// real body was never sent, so this is reported as an error.
					if (ZeroLengthBody && response.Kind == ChallengeKind.Success)
						throw CreateHttpException("Authentication was expected.", HttpErrorKind.UnexpectedResponse, null);

					// Success or redirection ends the loop. OnAuthenticated is called only for
					// Basic and Digest, the schemes that can be reused for pre-authentication.
					if (response.Kind == ChallengeKind.Success || response.Kind == ChallengeKind.Redirection)
					{
						if (authMethod != null)
						{
							if (PreAuthenticate && (authMethod == "Basic" || authMethod == "Digest"))
								OnAuthenticated(authMethod, challenge);

							isAuthenticated = true;
							if (LogWriter.IsEnabled(logger, LogLevel.Info))
								Log(LogLevel.Info, "HTTP", "Successfully authenticated using '{0}'.", authMethod);
						}
						break;
					}

					// Every status other than 401 is returned to the caller as is.
					if (response.StatusCode != HttpStatusCode.Unauthorized)
						break;

					// The server may send 401 while the body is still held back for
					// expect-continue. The body is then sent anyway to keep the connection in
					// step, unless the connection was already detached.
					if (expectContinue && !detached)
						await SendRequestBodyAsync().ConfigureAwait(false);

					mayExpectContinue = true;
					AuthResult result = await AuthenticateAsync(response, new AuthResult(authMethod, credentials, authComplete, challenge, false)).ConfigureAwait(false);
					authMethod = result.Scheme;
					credentials = result.Credentials;
					authComplete = result.PreAuthenticate;
					challenge = result.Challenge;
					// When no further authentication step is possible, the 401 response is
					// returned to the caller.
					if (!result.Authenticated)
						break;

					await response.SkipContentAsync().ConfigureAwait(false);
					// Once the handshake is complete, the probe mode is turned off so the next
					// pass sends the real body.
					if (ZeroLengthBody & authComplete)
						ZeroLengthBody = false;
				}

				completed = true;
				return response;
			}
			catch (HttpException ex)
			{
				LogRequestFailure("Error while sending request", ex);
				throw;
			}
			catch (SocketException ex)
			{
				LogRequestFailure("Error while sending request", ex);
				throw CreateHttpException(ex);
			}
			catch (Exception ex)
			{
				LogRequestFailure("Error while sending request", ex);
				throw CreateHttpException("Error while processing request.", HttpErrorKind.UnclassifiableError, ex);
			}
		}
		finally
		{
			if (!completed && channel != null)
				await DisposeTransportAsync().ConfigureAwait(false);
			path = null;
		}
	}

	/// <summary>
	/// There are three cases. On a first 401, the server's methods are recorded and a scheme is
	/// chosen. If Basic or Digest was already tried, no credentials exist, or the handshake had
	/// finished, it gives up. Otherwise the server's token for the current scheme feeds the next
	/// handshake step. Authenticated in the result means the request should be resent.
	/// </summary>
	private async Task<AuthResult> AuthenticateAsync(HttpResponse response, AuthResult state)
	{
		string authScheme = state.Scheme;
		Credentials credentials = state.Credentials;
		bool authComplete = state.PreAuthenticate;
		string challenge = null;
		IList<string> challenges = response.Headers.GetValues("WWW-Authenticate");

		if (LogWriter.IsEnabled(logger, LogLevel.Debug))
		{
			foreach (string value in challenges)
				Log(LogLevel.Debug, "HTTP", "Server requires authentication: {0}", value);
		}

		if (authScheme == null)
		{
			ServerAuthMethods = response.AuthMethods;
			// With no allowed methods, the 401 is handed back untouched, without discarding its
			// content.
			if (AllowedAuthMethods == 0)
				return new AuthResult(authScheme, credentials, authComplete, challenge, false);

			await DiscardResponseAsync(response).ConfigureAwait(false);

			foreach (string value in challenges)
			{
				// Keeps only the parameters after the first Digest prefix. For example, "Digest
				// realm=x" gives "realm=x".
				if (value.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
				{
					challenge = value.Substring("Digest ".Length);
					break;
				}
			}

			authScheme = SelectAuthentication(challenge, false, out credentials, out authComplete);
			return new AuthResult(authScheme, credentials, authComplete, challenge, true);
		}

		if (credentials == null || authScheme == "Basic" || authScheme == "Digest")
			return new AuthResult(authScheme, credentials, authComplete, challenge, false);

		if (authComplete)
			return new AuthResult(authScheme, credentials, authComplete, challenge, false);

		foreach (string value in challenges)
		{
			// Finds "<scheme> " anywhere in the header value and reads up to the next comma. For
			// example, the value "NTLM T1" moves start past "NTLM " to index 5 and gives the
			// challenge "T1".
			int start = value.IndexOf(authScheme + " ", StringComparison.OrdinalIgnoreCase);
			if (start < 0)
				continue;

			start += authScheme.Length + 1;
			int end = value.IndexOf(',', start);
			if (end < 0)
				end = value.Length;
			challenge = value.Substring(start, end - start);

			if (LogWriter.IsEnabled(logger, LogLevel.Debug))
				Log(LogLevel.Debug, "HTTP", "Authentication challenge:\n\t{0}", challenge);

			// The challenge must be Base64; otherwise FromBase64String throws, and
			// GetResponseAsync wraps that as an UnclassifiableError.
			byte[] token = Convert.FromBase64String(challenge);
			byte[] answer = credentials.GetNextToken(token, out authComplete);
			await DiscardResponseAsync(response).ConfigureAwait(false);
			SetAuthorization(authScheme, answer);
			return new AuthResult(authScheme, credentials, authComplete, challenge, true);
		}

		return new AuthResult(authScheme, credentials, authComplete, challenge, false);
	}

	protected virtual void OnAuthenticated(string scheme, string challenge)
	{
	}

	protected virtual bool TryGetCredentials(out string scheme, out string challenge)
	{
		scheme = null;
		challenge = null;
		return false;
	}

	/// <summary>
	/// When the session was canceled, failures are logged at Info level instead of Error.
	/// </summary>
	public void LogRequestFailure(string message, Exception ex)
	{
		if (IsCanceled)
		{
			if (IsCancellationException(ex))
			{
				Log(LogLevel.Info, "HTTP", "Request was canceled.", message);
				return;
			}

			Log(LogLevel.Info, "HTTP", "{0}: Request was canceled: {1}", message, ex);
			return;
		}

		Log(LogLevel.Error, "HTTP", "{0}: {1}", message, ex);
	}

	/// <summary>
	/// Treats an OperationFailure HttpException, either the exception itself or its direct inner
	/// exception, as a cancellation. ObjectDisposedException is excluded.
	/// </summary>
	private static bool IsCancellationException(Exception ex)
	{
		if (ex == null || ex is ObjectDisposedException)
			return false;

		HttpException httpError = ex as HttpException;
		HttpException innerError = ex.InnerException as HttpException;
		if (httpError != null && httpError.Status == HttpErrorKind.OperationFailure)
			return true;

		return innerError != null && innerError.Status == HttpErrorKind.OperationFailure;
	}

	protected virtual HttpException CreateHttpException(string message, HttpErrorKind status, Exception error)
	{
		return new HttpException(message, status, error);
	}

	/// <summary>
	/// Groups the resolver error codes: two map to ConnectionClosed, eight to ConnectFailure and
	/// three to NameResolutionFailure. Any other code becomes UnclassifiableError with a prefixed
	/// message.
	/// </summary>
	private HttpException CreateHttpException(SocketException error)
	{
		int code = NetResolver.GetErrorCode(error);
		string message = NetResolver.GetErrorMessage(code);

		HttpErrorKind kind;
		switch (code)
		{
			case 10053:
			case 10054:
				kind = HttpErrorKind.ConnectionClosed;
				break;
			case 10050:
			case 10051:
			case 10052:
			case 10057:
			case 10060:
			case 10061:
			case 10064:
			case 10065:
				kind = HttpErrorKind.ConnectFailure;
				break;
			case 10109:
			case 11001:
			case 11004:
				kind = HttpErrorKind.NameResolutionFailure;
				break;
			default:
				kind = HttpErrorKind.UnclassifiableError;
				message = "Error while processing request: " + message;
				break;
		}

		return CreateHttpException(message, kind, error);
	}

	public void DiscardResponse(HttpResponse response)
	{
		TaskExtensions.WaitRethrowFirst(DiscardResponseAsync(response).AsTask());
	}

	/// <summary>
	/// Skips draining when the request's Connection header is not keep-alive, because that
	/// connection will not carry another request.
	/// </summary>
	public async ValueTask DiscardResponseAsync(HttpResponse response)
	{
		if (!IsKeepAlive)
			return;

		if (LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "Discarding pending response data...");

		await response.DiscardContentAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Base64-encodes the token into "scheme token". The value is not logged for Basic, since that
	/// token holds the password.
	/// </summary>
	private void SetAuthorization(string authScheme, byte[] token)
	{
		string value = authScheme + " " + Convert.ToBase64String(token);

		if (authScheme != "Basic" && LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "Authentication message:\n\t{0}", value);

		headers["Authorization"] = value;
	}

	protected virtual void OnCredentialsSelected(Credentials credentials)
	{
	}

	/// <summary>
	/// Picks Negotiate, then NTLM, then Kerberos, taking the first that both sides allow and the
	/// platform supports. If none fits, it uses Digest when a challenge exists, and Basic
	/// otherwise. A UserName such as "CORP\\bob" or "CORP/bob" becomes domain "CORP" and user
	/// "bob", with the backslash checked first. An empty UserName leaves user null, which means
	/// single sign-on for the token schemes.
	/// </summary>
	private string SelectAuthentication(string challenge, bool reusedChallenge, out Credentials credentials, out bool authComplete)
	{
		AuthMethods methods = ServerAuthMethods & AllowedAuthMethods;

		string authScheme;
		if ((methods & AuthMethods.Negotiate) != 0 && Credentials.IsSupported("Negotiate"))
			authScheme = "Negotiate";
		else if ((methods & AuthMethods.Ntlm) != 0 && Credentials.IsSupported("NTLM"))
			authScheme = "NTLM";
		else if ((methods & AuthMethods.Kerberos) != 0 && Credentials.IsSupported("Kerberos"))
			authScheme = "Kerberos";
		else
			authScheme = null;

		string user = UserName;
		string domain;
		if (string.IsNullOrEmpty(user))
		{
			user = null;
			domain = null;
		}
		else
		{
			int index = user.IndexOf('\\');
			if (index < 0)
				index = user.IndexOf('/');

			if (index >= 0)
			{
				domain = user.Substring(0, index);
				user = user.Substring(index + 1);
			}
			else
			{
				// Without a domain part, the domain is null when default credentials are used, and
				// an empty string otherwise.
				domain = UseDefaultCredentials ? null : "";
			}
		}

		string pass = Password ?? "";

		if (authScheme != null)
		{
			if (LogWriter.IsEnabled(logger, LogLevel.Info))
				Log(LogLevel.Info, "HTTP", "Attempting {1}'{0}' authentication.", authScheme, user == null ? "single sign-on " : "");

			credentials = new Credentials(authScheme, AuthProtocol.Http, AuthRole.Client, host, default(AuthOptions), user, pass, domain);
			OnCredentialsSelected(credentials);
			// The first token is produced with no input; later steps in AuthenticateAsync feed it
			// the server's tokens.
			byte[] token = credentials.GetNextToken(null, out authComplete);
			SetAuthorization(authScheme, token);
			return authScheme;
		}

		if (challenge != null && (methods & AuthMethods.Digest) != 0)
		{
			if (user == null)
				throw new HttpException("Server requires authentication, but credentials are needed for 'Digest' authentication.", HttpErrorKind.OperationFailure);

			credentials = null;
			authComplete = true;
			string digest = new DigestAuthenticator(challenge, scheme, false).CreateResponse(UserName, Password, Method, path, "uri", true);
			authScheme = "Digest";

			if (LogWriter.IsEnabled(logger, LogLevel.Info))
				Log(LogLevel.Info, "HTTP", "Attempting 'Digest' {0}authentication.", reusedChallenge ? "" : "pre-");

			headers["Authorization"] = "Digest " + digest;
			return authScheme;
		}

		if ((methods & AuthMethods.Basic) == 0)
			throw new HttpException("Server requires authentication, but none of the authentication methods is supported or allowed.", HttpErrorKind.OperationFailure);

		if (user == null)
			throw new HttpException("Server requires authentication, but credentials are needed for 'Basic' authentication.", HttpErrorKind.OperationFailure);

		credentials = null;
		authComplete = true;
		// Basic encodes "user:pass" as UTF-8 bytes; SetAuthorization then applies the Base64 step.
		byte[] basic = Encoding.UTF8.GetBytes(user + ":" + pass);
		authScheme = "Basic";

		if (LogWriter.IsEnabled(logger, LogLevel.Info))
			Log(LogLevel.Info, "HTTP", "Attempting 'Basic' {0}authentication.", reusedChallenge ? "" : "pre-");

		SetAuthorization(authScheme, basic);
		return authScheme;
	}

	/// <summary>
	/// Resets the per-send flags and fills in the body and default headers without overwriting
	/// values the caller set. Expect-continue is requested only for chunked bodies or bodies with a
	/// non-zero length.
	/// </summary>
	private MemoryBuffer CreateRequestBuffer()
	{
		expectContinue = false;
		bodySent = false;

		if (requestStream != null)
		{
			headers["Transfer-Encoding"] = requestStreamIsChunked ? "chunked" : null;

			if (ZeroLengthBody)
				headers["Content-Length"] = "0";
			else if (requestStreamLength.HasValue)
				headers["Content-Length"] = requestStreamLength.ToString();

			if (mayExpectContinue && ExpectContinue && (requestStreamIsChunked || requestStreamLength.GetValueOrDefault() != 0))
				expectContinue = true;
		}

		// The port is left out only when it is the scheme's default: https on 443 gives "host",
		// while http on 8080 gives "host:8080".
		bool defaultPort = IsSecure ? port == 443 : port == 80;
		string hostHeader = defaultPort ? host : StringFormatter.Format("{0}:{1}", host, port);
		headers.SetHost(hostHeader);

		if (headers["Accept-Encoding"] == null && AutomaticDecompression != DecompressionMethods.None)
			headers["Accept-Encoding"] = DecompressionHeaders.GetAcceptEncoding(AutomaticDecompression);

		if (headers["User-Agent"] == null && UserAgent != null)
			headers["User-Agent"] = UserAgent;

		if (headers["Connection"] == null)
			headers["Connection"] = "keep-alive";

		string connectionHeader = headers["Connection"];
		if (connectionHeader == null)
			Log(LogLevel.Debug, "HTTP", "Request Connection header not specified.");
		else if (LogWriter.IsEnabled(logger, LogLevel.Debug))
			Log(LogLevel.Debug, "HTTP", "Request Connection: {0}.", connectionHeader);

		MemoryBuffer buffer = new MemoryBuffer(16384);
		WriteHeaders(buffer, false);
		return buffer;
	}

	/// <summary>
	/// Writes the request line, each header, an Expect line unless one was already written, and the
	/// terminating blank line. AutoFlush is off, so the header bytes reach the buffer only at the
	/// final Flush.
	/// </summary>
	private void WriteHeaders(MemoryBuffer buffer, bool maskAuthorization)
	{
		HeaderWriter writer = new HeaderWriter(buffer, encoding, maskAuthorization)
		{
			NewLine = "\r\n",
			AutoFlush = false,
			ExpectContinueRequested = expectContinue
		};

		writer.WriteLine("{0} {1} {2}", Method, path, "HTTP/1.1");
		headers.ForEach(writeHeaderCallback, writer);

		if (writer.ExpectContinueRequested)
			writer.WriteLine("Expect: 100-continue");

		writer.WriteLine();
		writer.Flush();
	}

	/// <summary>
	/// Frames one segment as the hex size, CRLF, the data and CRLF. For a 300-byte segment that is
	/// "12C", two bytes, 300 bytes and two bytes, 307 in all. The rented buffer reserves 12 extra
	/// bytes: room for eight hex digits plus the four CRLF bytes.
	/// </summary>
	private static async Task WriteChunk(ArraySegment<byte> segment, object state)
	{
		HttpConnectionBase owner = state as HttpConnectionBase;
		Action<int> progress = owner.progressCallback;

		int length = segment.Count;
		string size = length.ToString("X", ArgumentValidator.InvariantCulture);

		byte[] buffer = BufferPool<byte>.Shared.Rent(segment.Count + 4 + 8);
		int offset = 0;
		for (int i = 0; i < size.Length; i++)
			buffer[offset++] = (byte)size[i];
		buffer[offset++] = 13;
		buffer[offset++] = 10;

		((ByteSegment<byte>)segment).CopyTo(ArrayExtensions.AsSpan(buffer, offset));
		offset += segment.Count;
		buffer[offset++] = 13;
		buffer[offset++] = 10;

		await owner.WriteDataAsync(ArrayExtensions.AsSpan(buffer, 0, offset)).ConfigureAwait(false);

		// The buffer is cleared on return, since it held body data. Progress reports the
		// cumulative total, not the size of this chunk.
		BufferPool<byte>.Shared.Return(buffer, true);
		owner.bytesSent += segment.Count;
		if (progress != null)
			progress(owner.bytesSent);
	}

	/// <summary>
	/// Used for the header block, which is a MemoryBuffer written out in pieces.
	/// </summary>
	private static async Task WriteBytes(byte[] data, int length, object state)
	{
		await (state as HttpConnectionBase).WriteDataAsync(ArrayExtensions.AsSpan(data, 0, length)).ConfigureAwait(false);
	}

	/// <summary>
	/// Writes one non-chunked body segment and reports the running total to the progress callback.
	/// </summary>
	private static async Task WriteSegment(ArraySegment<byte> segment, object state)
	{
		HttpConnectionBase owner = state as HttpConnectionBase;
		Action<int> progress = owner.progressCallback;

		await owner.WriteDataAsync((ByteSegment<byte>)segment).ConfigureAwait(false);

		owner.bytesSent += segment.Count;
		if (progress != null)
			progress(owner.bytesSent);
	}

	private static void WriteHeader(string name, string value, object state)
	{
		HeaderWriter writer = state as HeaderWriter;

		// If the caller's own Expect header already contains 100-continue, the flag is cleared so
		// WriteHeaders does not add a duplicate line.
		if (writer.ExpectContinueRequested && string.Equals(name, "Expect", StringComparison.OrdinalIgnoreCase))
		{
			writer.WriteLine("{0}: {1}", name, value);
			if (HeaderCollection.ContainsToken(value, "100-continue", StringComparison.OrdinalIgnoreCase, new char[] { ',' }))
				writer.ExpectContinueRequested = false;
			return;
		}

		// Masking applies only to the log copy that SendBufferAsync builds; the bytes actually
		// sent keep the real value.
		if (writer.MaskAuthorization && string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase))
		{
			writer.WriteLine("{0}: {1}", name, "**********");
			return;
		}

		writer.WriteLine("{0}: {1}", name, value);
	}

	private void DumpRawData(byte[] data, int length)
	{
		Log(LogLevel.Verbose, "HTTP", "Raw data:", data, 0, length);
	}

	/// <summary>
	/// Carries state between authentication rounds. PreAuthenticate holds whether the handshake
	/// finished, and Authenticated tells GetResponseAsync to resend with the new header.
	/// </summary>
	private struct AuthResult
	{
		public AuthResult(string scheme, Credentials credentials, bool preAuthenticate, string challenge, bool authenticated)
		{
			this = default(AuthResult);
			Authenticated = authenticated;
			Scheme = scheme;
			Challenge = challenge;
			Credentials = credentials;
			PreAuthenticate = preAuthenticate;
		}

		public string Scheme { get; set; }

		public Credentials Credentials { get; set; }

		public bool PreAuthenticate { get; set; }

		public string Challenge { get; private set; }

		public bool Authenticated { get; private set; }
	}

	/// <summary>
	/// A StreamWriter that carries per-write flags to the static WriteHeader callback through the
	/// state argument.
	/// </summary>
	private class HeaderWriter : StreamWriter
	{
		public HeaderWriter(Stream stream, Encoding encoding, bool maskAuthorization)
			: base(stream, encoding)
		{
			MaskAuthorization = maskAuthorization;
		}

		public bool MaskAuthorization { get; private set; }

		public bool ExpectContinueRequested { get; set; }
	}
}
