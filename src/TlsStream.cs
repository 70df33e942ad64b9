/*
 * Wraps either a connected Socket or a readable and writable Stream in a transport, then runs a
 * TLS handshake as client or server on that transport and carries application data through the
 * resulting TLS socket. Construction only records the transport. An AuthenticateAs* call goes
 * through Setup, which creates the client or server socket, builds its security parameters from
 * Configuration plus the per-call settings, and then waits for the handshake. Reads, writes and
 * send shutdown need the authenticated flag that a successful handshake sets. The disposed, socket
 * and authenticated fields form a small state machine, partly guarded by syncRoot, that every
 * public member checks first. TLS errors pass through HandleException, which turns timeouts into
 * TimeoutException and otherwise lets the original exception be rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// TLS stream over a connected socket or an existing readable and writable stream
/// </summary>
internal class TlsStream : Stream, IInformationSource, ISignatureCodec, IDataSink
{
    /// <summary>
    /// Messages for the constructor argument checks and the state guards in EnsureAuthenticated and
    /// EnsureNotStarted.
    /// </summary>
    private const string NotConnectedMessage = "The socket is not connected.";
    private const string NotReadableMessage = "The stream is not readable.";
    private const string NotWritableMessage = "The stream is not writable.";
    private const string NotAuthenticatedMessage = "The TlsStream is not authenticated yet.";
    private const string AlreadyAuthenticatedMessage = "The TlsStream is authenticated already.";
    private const string AuthenticatingMessage = "The TlsStream is currently authenticating.";

    private static readonly EndPoint EmptyEndPoint = new IPEndPoint(0L, 0);
    /// <summary>
    /// Shared by all instances. Interlocked.Increment gives concurrently constructed streams
    /// different ids, which GetHashCode and ToString use.
    /// </summary>
    private static int instanceCounter;

    private readonly int id;
    private readonly object syncRoot;
    private readonly ITransport2 transport;
    private readonly LogWriter2 logWriter;
    private readonly SessionCache options;
    private readonly TimeoutSettings timeouts;
    private readonly string name;
    private ConnectionTarget configuration;
    /// <summary>
    /// Stays null until Setup runs. A non-null value means authentication has at least started, and
    /// EnsureNotStarted relies on that.
    /// </summary>
    private TlsSocket socket;
    private bool disposed;
    private bool authenticated;
    /// <summary>
    /// Set only after a send shutdown succeeds. From then on CanWrite reports false.
    /// </summary>
    private bool sendShutdown;

    private TlsStream()
    {
        id = Interlocked.Increment(ref instanceCounter);
        // Yields, for example, "TlsStream(3)" for the third instance created. GetType() gives the
        // runtime type, so a subclass name would appear instead.
        name = StringFormatter.Format("{0}({1})", GetType().Name, (object)id);
        syncRoot = new object();
        options = new DefaultOptions();
        logWriter = new LogWriter2(GetType(), new int?(id), (ILogger2)null);
        timeouts = new TimeoutSettings();
        // By default TLS 1.0 through 1.3 are allowed. Assigning Configuration replaces this whole
        // object.
        configuration = new ConnectionTarget
        {
            AllowedVersions = Rebex.Net.TlsVersion.TLS10 | Rebex.Net.TlsVersion.TLS11 | Rebex.Net.TlsVersion.TLS12 | Rebex.Net.TlsVersion.TLS13
        };
    }

    public TlsStream(Socket socket) : this()
    {
        if (socket == null)
            throw new ArgumentNullException("socket");
        // The socket must already be connected, because nothing in this class connects it.
        if (!socket.Connected)
            throw new ArgumentException(NotConnectedMessage, "socket");
        transport = new SocketTransport2(socket);
    }

    public TlsStream(Stream stream) : this()
    {
        if (stream == null)
            throw new ArgumentNullException("stream");
        // Both directions are required, because the handshake and later traffic both read and
        // write the inner stream.
        if (!stream.CanRead)
            throw new ArgumentException(NotReadableMessage, "stream");
        if (!stream.CanWrite)
            throw new ArgumentException(NotWritableMessage, "stream");
        transport = new NetworkChannel(stream, EmptyEndPoint, EmptyEndPoint);
    }

    public event EventHandler<InformationEventArgs> MessageReceived;

    private void RaiseMessageReceived(InformationEventArgs e)
    {
        // Copying the delegate to a local first means an unsubscribe between the null check and
        // the call cannot cause a null invocation.
        EventHandler<InformationEventArgs> handler = MessageReceived;
        if (handler != null)
            handler(this, e);
    }

    public event EventHandler<StateChangedEventArgs> StateChanged;

    private void RaiseStateChanged(StateChangedEventArgs e)
    {
        EventHandler<StateChangedEventArgs> handler = StateChanged;
        if (handler != null)
            handler(this, e);
    }

    public ConnectionTarget Configuration
    {
        get
        {
            CheckDisposed();
            return configuration;
        }
        set
        {
            // The setter takes the lock and works only before authentication starts; after that
            // EnsureNotStarted throws. A null value is replaced with a fresh ConnectionTarget.
            lock (syncRoot)
            {
                CheckDisposed();
                EnsureNotStarted();
                configuration = value ?? new ConnectionTarget();
            }
        }
    }

    public ILogger2 LogSink
    {
        get
        {
            CheckDisposed();
            return logWriter.Logger;
        }
        set
        {
            CheckDisposed();
            logWriter.Logger = value;
        }
    }

    public Rebex.Net.TlsCipher Cipher
    {
        get
        {
            CheckDisposed();
            if (socket == null)
                return Rebex.Net.TlsCipher.None;
            return socket.Cipher;
        }
    }

    public string CipherSuiteName
    {
        get
        {
            CheckDisposed();
            if (socket == null)
                return null;
            return socket.ServerName;
        }
    }

    public virtual bool IsServer
    {
        get
        {
            CheckDisposed();
            // True only when Setup created the server-side socket type, so it is false before any
            // authentication call.
            return socket is RequestTarget;
        }
    }

    public virtual bool IsAuthenticated
    {
        get
        {
            CheckDisposed();
            return authenticated;
        }
    }

    public virtual CertificateChain LocalCertificate
    {
        get
        {
            CheckDisposed();
            if (socket == null)
                return null;

            Rebex.Net.TlsConnectionEnd end = socket.ConnectionEnd;
            if (end == Rebex.Net.TlsConnectionEnd.Server)
                return socket.BytesReceived;
            if (end == Rebex.Net.TlsConnectionEnd.Client)
                return socket.BytesSent;
            return null;
        }
    }

    public virtual CertificateChain RemoteCertificate
    {
        get
        {
            CheckDisposed();
            if (socket == null)
                return null;

            Rebex.Net.TlsConnectionEnd end = socket.ConnectionEnd;
            if (end == Rebex.Net.TlsConnectionEnd.Server)
                return socket.BytesSent;
            if (end == Rebex.Net.TlsConnectionEnd.Client)
                return socket.BytesReceived;
            return null;
        }
    }

    public override bool CanRead
    {
        get
        {
            CheckDisposed();
            // Readability follows authentication, not the state of the underlying transport.
            return authenticated;
        }
    }

    public override bool CanSeek
    {
        get
        {
            CheckDisposed();
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            CheckDisposed();
            // Writable from authentication until ShutdownSend succeeds.
            if (authenticated)
                return !sendShutdown;
            return false;
        }
    }

    public override bool CanTimeout
    {
        get
        {
            CheckDisposed();
            return true;
        }
    }

    public override long Length
    {
        get
        {
            CheckDisposed();
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            CheckDisposed();
            throw new NotSupportedException();
        }
        set
        {
            CheckDisposed();
            throw new NotSupportedException();
        }
    }

    public override int ReadTimeout
    {
        get
        {
            CheckDisposed();
            // The stored value is -1 until changed. The setter validates the value through
            // SetTimeout.
            return timeouts.ReadTimeout2;
        }
        set
        {
            CheckDisposed();
            SetTimeout(value, true);
        }
    }

    public override int WriteTimeout
    {
        get
        {
            CheckDisposed();
            return timeouts.WriteTimeout2;
        }
        set
        {
            CheckDisposed();
            SetTimeout(value, false);
        }
    }

    /// <summary>
    /// Nothing is buffered in this class, because Write hands every byte to the socket before
    /// returning. So Flush only checks for disposal.
    /// </summary>
    public override void Flush() => CheckDisposed();

    public override Task FlushAsync(CancellationToken cancellationToken)
    {
        // Unlike Flush, the async variant also requires authentication and honours cancellation,
        // then completes synchronously.
        CheckDisposed();
        EnsureAuthenticated();
        cancellationToken.ThrowIfCancellationRequested();
        return CompletedTasks.Completed;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        CheckDisposed();
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        CheckDisposed();
        throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        CheckDisposed();
        EnsureAuthenticated();
        try
        {
            // Returns however many bytes the socket delivers, which may be fewer than count.
            return socket.Receive(buffer, offset, count);
        }
        catch (Rebex.Net.TlsException ex)
        {
            // HandleException throws a TimeoutException for timeouts. Otherwise it returns, and
            // `throw;` rethrows the original TLS exception with its stack intact.
            HandleException(ex);
            throw;
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        CheckDisposed();
        EnsureAuthenticated();
        try
        {
            // Send may accept fewer bytes than offered, so the loop slices off what was sent and
            // repeats. For example, 10000 bytes with a first send of 4096 leaves 5904 for the next
            // pass.
            ByteSegment<byte> pending = ArrayExtensions.AsSpan<byte>(buffer, offset, count);
            while (pending.Count > 0)
            {
                int sent = socket.Send((ArraySegment<byte>)pending);
                pending = pending.Slice(sent);
            }
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    public void AuthenticateAsServer(CertificateChain serverCertificate)
    {
        // The certificate is wrapped as the Callbacks of new settings, and Setup then copies it
        // into the parameters' certificate list.
        if (serverCertificate == null)
            throw new ArgumentNullException("serverCertificate");
        AuthenticateAsServer(new ConnectionSettings { Callbacks = serverCertificate });
    }

    public virtual void AuthenticateAsServer(ConnectionSettings settings)
    {
        // Setup throws if authentication already started, so a second call fails instead of
        // restarting the handshake.
        Setup(Rebex.Net.TlsConnectionEnd.Server, null, settings);
        Negotiate();
    }

    /// <summary>
    /// A null serverName leaves whatever server name the parameters took from Configuration,
    /// because Setup copies it only when it is non-null.
    /// </summary>
    public void AuthenticateAsClient(string serverName) => AuthenticateAsClient(new ClientConnectionSettings { ServerName = serverName });

    public virtual void AuthenticateAsClient(ClientConnectionSettings settings)
    {
        Setup(Rebex.Net.TlsConnectionEnd.Client, settings, null);
        Negotiate();
    }

    /// <summary>
    /// The authenticated flag is set only when the handshake returns normally. After a failure the
    /// socket stays assigned, so EnsureNotStarted reports "currently authenticating" and a later
    /// authenticate call cannot retry.
    /// </summary>
    private void Negotiate()
    {
        try
        {
            socket.NegotiateClient();
            authenticated = true;
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    public virtual void ShutdownSend()
    {
        CheckDisposed();
        EnsureAuthenticated();
        try
        {
            socket.Shutdown(SocketShutdown.Send);
            // The flag is set after the shutdown call, so a failed shutdown leaves CanWrite true.
            sendShutdown = true;
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        CheckDisposed();
        EnsureAuthenticated();
        // The APM pair wraps the task-based core methods. EndRead and EndWrite get their result
        // through AsyncResultUtils from the task passed here.
        Task<int> task = ReadCoreAsync((ArraySegment<byte>)ArrayExtensions.AsSpan<byte>(buffer, offset, count));
        return AsyncResultUtils.Begin(callback, state, task);
    }

    public override int EndRead(IAsyncResult asyncResult) => AsyncResultUtils.End<int>(asyncResult);

    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        CheckDisposed();
        EnsureAuthenticated();
        Task task = WriteCoreAsync(ArrayExtensions.AsSpan<byte>(buffer, offset, count));
        return AsyncResultUtils.Begin(callback, state, task);
    }

    public override void EndWrite(IAsyncResult asyncResult) => AsyncResultUtils.End(asyncResult);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // These checks run synchronously, so the call itself throws instead of returning a faulted
        // task. The token is checked only once here and is not passed on to the socket.
        CheckDisposed();
        EnsureAuthenticated();
        cancellationToken.ThrowIfCancellationRequested();
        return ReadCoreAsync(new ArraySegment<byte>(buffer, offset, count));
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        CheckDisposed();
        EnsureAuthenticated();
        cancellationToken.ThrowIfCancellationRequested();
        return WriteCoreAsync(ArrayExtensions.AsSpan<byte>(buffer, offset, count));
    }

    /// <summary>
    /// Unlike the synchronous overload, this does not check for null. A null certificate leaves
    /// Callbacks null, and Setup then does not set Certificates.
    /// </summary>
    public Task AuthenticateAsServerAsync(CertificateChain serverCertificate) => AuthenticateAsServerAsync(new ConnectionSettings { Callbacks = serverCertificate }, CancellationToken.None);

    public Task AuthenticateAsServerAsync(ConnectionSettings settings) => AuthenticateAsServerAsync(settings, CancellationToken.None);

    public virtual Task AuthenticateAsServerAsync(ConnectionSettings settings, CancellationToken cancellationToken)
    {
        // Cancellation is observed only before Setup and not during the handshake.
        cancellationToken.ThrowIfCancellationRequested();
        Setup(Rebex.Net.TlsConnectionEnd.Server, null, settings);
        return CompleteAuthenticationAsync();
    }

    public Task AuthenticateAsClientAsync(string serverName) => AuthenticateAsClientAsync(new ClientConnectionSettings { ServerName = serverName }, CancellationToken.None);

    public Task AuthenticateAsClientAsync(ClientConnectionSettings settings) => AuthenticateAsClientAsync(settings, CancellationToken.None);

    public virtual Task AuthenticateAsClientAsync(ClientConnectionSettings settings, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Setup(Rebex.Net.TlsConnectionEnd.Client, settings, null);
        return CompleteAuthenticationAsync();
    }

    public override async ValueTask DisposeAsync()
    {
        // Delegates to CloseAsync, so it shares the disposed flag with Dispose, and whichever runs
        // first does the closing.
        await CloseAsync().ConfigureAwait(false);
    }

    public virtual Task CloseAsync()
    {
        // This unlocked check is a fast path, and the flag is checked again under the lock before
        // it is set.
        if (disposed)
            return CompletedTasks.Completed;

        Task task;
        try
        {
            lock (syncRoot)
            {
                if (disposed)
                    return CompletedTasks.Completed;
                // The flag is set before closing, so concurrent Close or Dispose calls return
                // early. Only exceptions thrown synchronously by CloseCoreAsync are caught and
                // logged. Faults of the returned task reach the caller.
                disposed = true;
            }
            task = CloseCoreAsync();
        }
        catch (Exception ex)
        {
            LogWriter.Write(logWriter, Rebex.LogLevel.Debug, "TLS", "Error when closing TlsStream: {0}", ex);
            return CompletedTasks.Completed;
        }
        return task;
    }

    private async Task CloseCoreAsync()
    {
        // Closes the TLS socket if authentication began, and otherwise closes the raw transport
        // directly.
        TlsSocket current = socket;
        if (socket != null)
            await current.CloseAsync().ConfigureAwait(false);
        else
            transport.Close();
    }

    private async Task CompleteAuthenticationAsync()
    {
        try
        {
            // Awaits the handshake. The flag is set only if it completes without throwing, the
            // same rule as the synchronous Negotiate.
            await socket.PrepareAsync().ConfigureAwait(false);
            authenticated = true;
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    public virtual Task ShutdownSendAsync()
    {
        CheckDisposed();
        EnsureAuthenticated();
        return ShutdownSendCoreAsync();
    }

    private async Task ShutdownSendCoreAsync()
    {
        try
        {
            // Pending data is flushed before the send side is shut down.
            await socket.FlushAsync().ConfigureAwait(false);
            socket.Shutdown(SocketShutdown.Send);
            sendShutdown = true;
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    private async Task<int> ReadCoreAsync(ArraySegment<byte> segment)
    {
        try
        {
            return await socket.ReadAsync(segment).ConfigureAwait(false);
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    private async Task WriteCoreAsync(ByteSegment<byte> pending)
    {
        try
        {
            // Uses the same partial-write loop as Write, awaiting each chunk in turn.
            while (pending.Count > 0)
            {
                int written = await socket.WriteAsync((ArraySegment<byte>)pending).ConfigureAwait(false);
                pending = pending.Slice(written);
            }
        }
        catch (Rebex.Net.TlsException ex)
        {
            HandleException(ex);
            throw;
        }
    }

    /// <summary>
    /// The hash is based on the id, so it is stable for the object's lifetime and unique per
    /// instance.
    /// </summary>
    public override int GetHashCode() => id;

    public override string ToString() => name;

    protected override void Dispose(bool disposing)
    {
        // Resources are released only when disposing is true. The finalizer path just calls the
        // base.
        if (disposing)
        {
            try
            {
                TlsSocket current;
                lock (syncRoot)
                {
                    // Re-checked under the lock so that only one of Dispose or CloseAsync performs
                    // the close. Exceptions from closing are logged at debug level and swallowed.
                    if (disposed)
                        return;
                    disposed = true;
                    current = socket;
                }

                if (current != null)
                    current.Close();
                else
                    transport.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Write(logWriter, Rebex.LogLevel.Debug, "TLS", "Error when closing TlsStream: {0}", ex);
            }
        }
        base.Dispose(disposing);
    }

    private void CheckDisposed()
    {
        if (disposed)
            throw new ObjectDisposedException(GetType().Name);
    }

    private void EnsureAuthenticated()
    {
        // Both conditions are needed, because the socket exists during a handshake that has not
        // finished.
        if (socket == null || !authenticated)
            throw new InvalidOperationException(NotAuthenticatedMessage);
    }

    /// <summary>
    /// Distinguishes three states: not started (socket null), which passes; already authenticated;
    /// and handshake started but unfinished.
    /// </summary>
    private void EnsureNotStarted()
    {
        if (socket == null)
            return;
        if (authenticated)
            throw new InvalidOperationException(AlreadyAuthenticatedMessage);
        throw new InvalidOperationException(AuthenticatingMessage);
    }

    /// <summary>
    /// Only socket creation runs under the lock, so two concurrent authenticate calls cannot both
    /// create sockets. The parameters are built afterwards, outside it.
    /// </summary>
    private void Setup(Rebex.Net.TlsConnectionEnd end, ClientConnectionSettings clientSettings, ConnectionSettings serverSettings)
    {
        RequestTarget serverSocket = null;
        lock (syncRoot)
        {
            CheckDisposed();
            EnsureNotStarted();
            if (end == Rebex.Net.TlsConnectionEnd.Server)
                socket = serverSocket = new RequestTarget(transport);
            else if (end == Rebex.Net.TlsConnectionEnd.Client)
                socket = new TlsClientSocket(transport);
            else
                throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("end", (object)end, "Argument is out of range of valid values.");
            // Applies timeouts set before authentication to the new socket.
            timeouts.Apply(socket);
        }

        // The factory lambda lets parameter building report problems as TLS exceptions, which the
        // callers' catch blocks then route through HandleException.
        ConnectionTarget parameters = options.CreateParameters(configuration, this, null, message => new Rebex.Net.TlsException(message));
        parameters.Entity = end;

        // Only the server end gets an adapter that binds this stream and its socket to the
        // configured server callback.
        if (serverSocket != null)
            parameters.ServerCallback = new ServerCallbackAdapter(serverSocket, this, configuration.ServerCallback);

        // Per-call client settings override Configuration only where they are non-null. The
        // validation adapter receives the previously configured callback as its second argument.
        if (clientSettings != null)
        {
            if (clientSettings.ServerName != null)
                parameters.ServerName = clientSettings.ServerName;
            if (clientSettings.ValidationCallback != null)
                parameters.ValidationCallback = new ValidationCallbackAdapter(clientSettings.ValidationCallback, parameters.ValidationCallback);
            if (clientSettings.Extensions != null)
                parameters.ApplyExtensions(clientSettings.Extensions);
        }

        if (serverSettings != null)
        {
            // The server certificate becomes the only entry in Certificates. Versions and
            // Extensions are replaced only when the settings supply them.
            if (serverSettings.Callbacks != null)
                parameters.Certificates = new CertificateChain[] { serverSettings.Callbacks };
            if (serverSettings.Protocol.HasValue)
                parameters.Versions = serverSettings.Protocol.Value;
            if (serverSettings.Extensions != null)
                parameters.Extensions = serverSettings.Extensions;
        }

        // The parameters and the log writer are attached last, after every override has been
        // applied.
        socket.SecurityParams = parameters;
        socket.TraceSettings = logWriter;
    }

    private void HandleException(Rebex.Net.TlsException exception)
    {
        // First checks the category of the top exception, then walks the inner-exception chain.
        // For example, a TLS exception wrapping a SocketException with code 10060 becomes a
        // TimeoutException whose inner exception is that SocketException.
        if (exception.Category == ErrorCategory.Timeout)
            throw new TimeoutException("The operation has timed out.", exception);

        for (Exception current = exception; current != null; current = current.InnerException)
        {
            if (current is TimeoutException)
                throw new TimeoutException("The operation has timed out.", current);

            Rebex.Net.TlsException tlsException = current as Rebex.Net.TlsException;
            if (tlsException != null && tlsException.Category == ErrorCategory.Timeout)
                throw new TimeoutException("The operation has timed out.", tlsException);

            SocketException socketException = current as SocketException;
            if (socketException != null && NetResolver.GetErrorCode(socketException) == 10060)
                throw new TimeoutException("The operation has timed out.", socketException);
        }
    }

    /// <summary>
    /// These explicit interface members let internal components raise this stream's events and
    /// reach its cache and logger without widening the public surface.
    /// </summary>
    bool IInformationSource.HasSubscribers => MessageReceived != null;

    void IInformationSource.OnInformationReceived(InformationEventArgs e) => RaiseMessageReceived(e);

    SessionCache IInformationSource.Cache => options;

    LogWriter2 IDataSink.Logger => logWriter;

    bool IDataSink.HasStateChangedHandlers => StateChanged != null;

    void IDataSink.OnStateChanged(StateChangedEventArgs e) => RaiseStateChanged(e);

    private void SetTimeout(int value, bool read)
    {
        // Accepts -1, 0, or any value of at least 1000. For example, 500 throws, while 1500 is
        // stored.
        if (value < -1 || (value > 0 && value < 1000))
            throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("value", (object)value, "Timeout is out of range of valid values.");

        lock (syncRoot)
        {
            if (read)
                timeouts.ReadTimeout2 = value;
            else
                timeouts.WriteTimeout2 = value;
            // Applied to an existing socket immediately. Before Setup the socket is null and Apply
            // does nothing, so Setup applies the value later.
            timeouts.Apply(socket);
        }
    }

    ISessionItem ISignatureCodec.LookupItem(SessionKey key)
    {
        CheckDisposed();
        if (key == null)
            throw new ArgumentNullException("bindingSpecification");

        // Before authentication, lookup returns an item without data and ContainsItem returns
        // false, instead of throwing.
        ISignatureCodec inner = socket;
        if (inner == null)
            return ISessionItem.CreateWithoutData(key);
        return inner.LookupItem(key);
    }

    bool ISignatureCodec.ContainsItem(SessionKey key)
    {
        CheckDisposed();
        if (key == null)
            throw new ArgumentNullException("bindingSpecification");

        ISignatureCodec inner = socket;
        if (inner != null)
            return inner.ContainsItem(key);
        return false;
    }

    /// <summary>
    /// Public convenience overloads that convert a role into a SessionKey and forward to the
    /// explicit interface methods.
    /// </summary>
    public ISessionItem LookupItem(ClientRole role) => ((ISignatureCodec)this).LookupItem(SessionKey.FromType(role));

    public bool ContainsItem(ClientRole role) => ((ISignatureCodec)this).ContainsItem(SessionKey.FromType(role));

    private class DefaultOptions : SessionCache
    {
        /// <summary>
        /// The default cache provides no session key.
        /// </summary>
        internal override SessionKey GetSessionKey() => null;
    }

    private class TimeoutSettings
    {
        /// <summary>
        /// Both timeouts start at -1.
        /// </summary>
        public int ReadTimeout2 { get; set; } = -1;

        public int WriteTimeout2 { get; set; } = -1;

        public void Apply(TlsSocket target)
        {
            // A null target is ignored, which lets timeouts be set before Setup creates the
            // socket.
            if (target == null)
                return;
            target.SendBufferSize = ReadTimeout2;
            target.ReceiveBufferSize = WriteTimeout2;
        }
    }
}
