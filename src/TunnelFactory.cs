/*
 * Builds and starts both sides of a proxied connection: an inbound connection around the accepted
 * client socket and an outbound connection to a target endpoint. Each side is created once through
 * its Create method, which picks a transport wrapper by protocol, and is then started once; calls
 * made out of that order throw InvalidOperationException. The inbound start returns once the
 * ClientHello gives a server name and endpoint definition, and that name can feed the outbound
 * SNI.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.TlsProxy;

internal class TunnelFactory : IConnectionFactory
{
	private readonly IProxySettings _settings;
	private readonly ITunnelProvider _provider;
	private RequestTarget _in_tunnel;
	private TlsClientSocket _out_tunnel;
	/// <summary>
	/// _in_active and _out_active let each start method run only once; _exp, set for custom
	/// protocols, makes SetTimeout and StartOutboundAsync leave the outbound connection alone.
	/// </summary>
	private bool _in_active, _out_active, _exp;

	public TunnelFactory(IProxySettings settings, ITunnelProvider provider)
	{
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_provider = provider ?? throw new ArgumentNullException(nameof(provider));
	}

	public ITransport CreateInboundTunnel(Socket client, Protocol protocol, ILogger2 logger, AuditLog audit)
	{
		if (_in_tunnel != null) throw new InvalidOperationException("Inbound tunnel already created.");

		this._in_tunnel = this._settings.CreateConnection(client);

		_in_tunnel.TraceSettings = logger;

		if (_settings.Globals.ExtendedResponses)
			_in_tunnel.SecurityParams.Flags |= ResponseFlags.Extended;

		if (TlsFormatHelpers.IsHttpProtocol(protocol))
			return new ProxyRequest("inbound", _in_tunnel, _settings.ReceiveBufferSize) { State = audit };

		return new SmtpProxyLink("inbound", _in_tunnel, _settings.ReceiveBufferSize) { State = audit };
	}

	public ITransport CreateOutboundTunnel(Protocol protocol, ILogger2 logger, AuditLog audit)
	{
		if (_out_tunnel != null) throw new InvalidOperationException("Outbound tunnel already created.");

		// Set before the Provider return so later calls know whether to skip the outbound
		// connection.
		this._exp = TlsFormatHelpers.IsCustomProtocol(protocol);

		// Provider transports use no record buffer, so _out_tunnel stays null on this path.
		if (protocol == Protocol.Provider)
			return new ProviderTransport(_provider, _settings.SendBufferSize);

		this._out_tunnel = this._settings.CreateRecordBuffer();

		_out_tunnel.TraceSettings = logger;

		if (protocol == Protocol.SMTPE)
			return new SmtpProxySession("outbound", _out_tunnel, _settings.SendBufferSize) { State = audit };

		if (TlsFormatHelpers.IsHttpProtocol(protocol))
			return new ResponseSession("outbound", _out_tunnel, _settings.SendBufferSize) { State = audit };

		return new SmtpProxyLink("outbound", _out_tunnel, _settings.SendBufferSize) { State = audit };
	}

	public void SetTimeout(int milliseconds)
	{
		if (_in_tunnel == null) throw new InvalidOperationException("Inbound tunnel not created yet.");

		// The inbound timeout is set first, so it has already changed when the outbound check
		// below throws.
		_in_tunnel.Timeout = milliseconds;

		if (_exp)
			return;

		if (_out_tunnel == null) throw new InvalidOperationException("Outbound tunnel not created yet.");

		_out_tunnel.Timeout = milliseconds;
	}

	public async Task<(string, ProxyEndpoint2, Task)> StartInboundAsync(TunnelGroup request, ProxyRunState options)
	{
		if (_in_tunnel == null) throw new InvalidOperationException("Inbound tunnel not created yet.");
		if (_in_active) throw new InvalidOperationException("Inbound tunnel started already.");
		_in_active = true;

		// Plain protocols skip the handshake and get the definition for a null server name with an
		// already completed task.
		if (!TlsFormatHelpers.IsTlsProtocol(request.Protocol))
			return (null, request.GetDefinition(null), Task.CompletedTask);

		return await AcceptInboundAsync(request, options).ConfigureAwait(false);
	}

	private async Task<(string, ProxyEndpoint2, Task)> AcceptInboundAsync(TunnelGroup request, ProxyRunState options)
	{
		_in_tunnel.Timeout = request.Port;
		_in_tunnel.SecurityParams.ConnectionEnd = TlsConnectionEnd.Server;
		SecurityDefaults.ApplyVersion(_in_tunnel.SecurityParams, request.TlsVersion);
		SecurityDefaults.ApplyCipherSuites(_in_tunnel.SecurityParams);
		SecurityDefaults.ApplyDhKeySize(_in_tunnel.SecurityParams, request.DhKeySize);
		SecurityDefaults.ApplyCurves(_in_tunnel.SecurityParams);
		_in_tunnel.SecurityParams.Listener = request.Listener;
		_in_tunnel.SecurityParams.HandshakeMode = HandshakeMode.Server;

		if (request.IsFallback)
		{
			_in_tunnel.SecurityParams.Versions = TlsVersionSet.Any;
			_in_tunnel.SecurityParams.CertificateValidator = FallbackValidator.Instance;
		}

		// For passthrough endpoints, tracing stays on only until the ClientHello arrives, when the
		// hello handler switches it off.
		var tunnelLogger = _in_tunnel.TraceSettings as TunnelLogger;
		if (tunnelLogger != null && request.IsPassthrough)
			tunnelLogger.Enabled = true;

		var hello = new TaskCompletionSource<(string, ProxyEndpoint2)>();
		var helloTask = hello.Task;
		_in_tunnel.ClientHelloReceived += CreateHelloHandler(_in_tunnel, request, hello, tunnelLogger);
		// The handshake is not awaited here; only the hello result is, and the continuation task
		// is returned so the caller can observe the handshake's end.
		var handshake = _in_tunnel.PrepareAsync().ContinueWith(CreateCompletionHandler(hello, options));

		var (serverName, definition) = await helloTask.ConfigureAwait(false);

		return (serverName, definition, handshake);
	}

	private static EventHandler<ClientHelloEventArgs> CreateHelloHandler(RequestTarget connection, TunnelGroup group, TaskCompletionSource<(string, ProxyEndpoint2)> hello, TunnelLogger tunnelLogger)
	{
		return (sender, e) =>
		{
			if (tunnelLogger != null)
				tunnelLogger.Enabled = false;

			var definition = group.GetDefinition(e.ServerName);
			// An inbound certificate chain from the definition is offered for this handshake; a
			// name with no definition still completes hello, with a null definition.
			if (definition?.InContext != null)
				e.SelectCertificates(new CertificateChain[] { definition.InContext });

			hello.TrySetResult((e.ServerName, definition));
		};
	}

	private static Action<Task> CreateCompletionHandler(TaskCompletionSource<(string, ProxyEndpoint2)> hello, ProxyRunState options)
	{
		return task =>
		{
			// If the handshake ends before any ClientHello, the caller awaiting hello would wait
			// forever, so hello fails with the handshake's inner exception, or an
			// InvalidOperationException when it did not fault.
			if (!hello.Task.IsCompleted)
			{
				Exception error = task.IsFaulted ? task.Exception.InnerException : new InvalidOperationException("ClientHello not received.");
				hello.TrySetException(error);
				return;
			}

			// After a hello, a fault is rethrown so the returned handshake task is faulted too.
			if (task.IsFaulted)
				throw task.Exception;

			if (task.IsCanceled || options.IsCancelled)
				hello.TrySetCanceled();
		};
	}

	public async Task StartOutboundAsync(ProxyEndpoint2 request, string hostName, ProxyRunState options)
	{
		if (_out_active) throw new InvalidOperationException("Outbound tunnel started already.");
		_out_active = true;

		if (_exp)
			return;

		if (_out_tunnel == null) throw new InvalidOperationException("Outbound tunnel not created yet.");

		_out_tunnel.Timeout = request.ConnectTimeoutMs;
		_out_tunnel.SecurityParams.ConnectionEnd = TlsConnectionEnd.Client;
		SecurityDefaults.ApplyVersion(_out_tunnel.SecurityParams, request.OutTlsVersion);
		SecurityDefaults.ApplyCipherSuites(_out_tunnel.SecurityParams);
		SecurityDefaults.ApplyDhKeySize(_out_tunnel.SecurityParams, request.DhKeySize);
		SecurityDefaults.ApplyCurves(_out_tunnel.SecurityParams);
		_out_tunnel.SecurityParams.CertificateValidator = new RuleBasedCertificateValidator(null, request.ValidationOptions ?? _settings.Globals.DefaultValidationOptions);

		if (request.OutContext != null)
			_out_tunnel.SecurityParams.ClientCertificateHandler = CertificateRequestHandler.FromChain(request.OutContext);

		// A non-empty SniOverride wins; otherwise SniPreserve forwards the inbound host name; with
		// neither, ServerName is left unchanged.
		if (!string.IsNullOrEmpty(request.SniOverride))
			_out_tunnel.SecurityParams.ServerName = request.SniOverride;
		else if (request.SniPreserve)
			_out_tunnel.SecurityParams.ServerName = hostName;

		await _out_tunnel.ConnectEndPointAsync(request.OutEndPoint).ConfigureAwait(false);

		// Non-TLS protocols and SMTPE end after the plain connect, with no handshake here.
		if (!TlsFormatHelpers.IsTlsProtocol(request.OutProtocol) || request.OutProtocol == Protocol.SMTPE)
			return;

		if (options.IsCancelled)
			return;

		// The connect timeout is replaced by the negotiation timeout just before the client
		// handshake.
		_out_tunnel.Timeout = request.NegotiateTimeoutMs;
		await _out_tunnel.PrepareAsync().ConfigureAwait(false);
	}
}
