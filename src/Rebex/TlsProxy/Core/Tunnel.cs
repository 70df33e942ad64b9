/*
 * Runs one proxied connection: the constructor wraps an accepted socket in an inbound transport,
 * and StartAsync negotiates that side, picks a binding, opens the outbound transport and then
 * starts two loops that copy data in opposite directions. When either loop ends it calls Close.
 * Close cancels the tunnel's own token once, under _sync, and closeInner then waits for both sides
 * with a timeout, disposes HTTP state, writes audit entries, calls the owner's callback and
 * completes Completion. Close may run before or during StartAsync, because closeInner accepts a
 * missing outbound transport and missing forwarding tasks. The logging helpers check whether a
 * level is enabled before they format any text.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net;

namespace Rebex.TlsProxy.Core
{
	/// <summary>
	/// Represents a single tunnel between two TLS endpoints.
	/// </summary>
	internal class Tunnel
	{
		/// <summary>
		/// Direction names that handleStartErrors puts into its "Cannot start {0} tunnel" messages.
		/// </summary>
		public const string DirectionInboundName = "inbound";
		public const string DirectionOutboundName = "outbound";

		/// <summary>
		/// Labels given to handleForwardingErrors so a logged fault names the loop that failed.
		/// </summary>
		public const string DataForwardingInfoFormatInbound = "IN ==> OUT";
		public const string ReverseFlowLabel = "IN <== OUT";

		private const LogLevel LogLevelTrace = (LogLevel)10;
		private const LogLevel LogLevelWarn = (LogLevel)35;
		private const LogLevel LogLevelFatal = (LogLevel)50;

		/// <summary>
		/// Shared by all tunnels; Interlocked.Increment gives each new tunnel a distinct Id,
		/// starting at 1, even when tunnels are created on several threads.
		/// </summary>
		private static int _nextId;

		/// <summary>
		/// Makes the close check-and-cancel in Close atomic with the IsStopped check that comes
		/// before the outbound transport is created.
		/// </summary>
		private readonly object _sync;
		private readonly long _startedTicks;
		private readonly IProxySettings _settings;
		private readonly IConnectionFactory _service;
		private readonly Action<int, ProxyRunState> _onClosed;
		private readonly ProxyRunState _isCancelled;
		private readonly TunnelLogger _logger;
		private readonly TunnelLogger _inLog;
		private readonly TunnelLogger _outLog;
		private readonly AuditLog _audit;
		private readonly CancellationTokenSource _closed;
		private readonly ProxyRunState _isStopped;
		/// <summary>
		/// Completed only in the last finally of closeInner, so Completion finishes after the owner
		/// callback has run.
		/// </summary>
		private readonly TaskCompletionSource _tunnelTask = new TaskCompletionSource();
		private TaskCompletionSource _inForwardTask;
		private TaskCompletionSource _outForwardTask;
		private ResponseChannel _httpManager;
		private readonly ITransport _inbound;
		private ITransport _outbound;

		public int Id { get; }

		private TunnelGroup Group { get; }

		public IPEndPoint RemoteEndPoint { get; }

		public bool IsStopped => _isStopped.IsCancelled;

		public Task Completion => _tunnelTask.Task;

		/// <summary>
		/// Milliseconds since construction, taken from the monotonic TickCount64, so changes to the
		/// wall clock do not affect it.
		/// </summary>
		public long Elapsed
			=> Environment.TickCount64 - _startedTicks;

		internal Tunnel(
			IProxySettings settings,
			IConnectionFactory tunnelService,
			Socket inboundSocket,
			TunnelGroup binding,
			ILogger2 logWriter,
			AccessLogger accessLog,
			Action<int, ProxyRunState> onClosing,
			ProxyRunState cancellation)
		{
			if (inboundSocket == null)
				throw new ArgumentNullException(nameof(inboundSocket));

			// The Id is taken before the loggers are built, because the audit log and every logger
			// are tagged with it.
			Id = Interlocked.Increment(ref _nextId);
			Group = binding ?? throw new ArgumentNullException(nameof(binding));

			RemoteEndPoint = inboundSocket.RemoteEndPoint as IPEndPoint;

			_sync = new object();

			_settings = settings;
			_startedTicks = Environment.TickCount64;

			if (accessLog == null)
				throw new ArgumentNullException(nameof(accessLog));
			_audit = new AuditLog(accessLog, binding.Label, Id, RemoteEndPoint.Address);

			if (logWriter == null)
				throw new ArgumentNullException(nameof(logWriter));
			// The "-" tag marks this tunnel-level logger, and the two child loggers get "I" and
			// "O"; StartAsync replaces the group label in these prefixes with the chosen binding's
			// full name.
			_logger = new TunnelLogger(logWriter, DailyLogFilter.Instance, Id, binding.Label, "-", RemoteEndPoint.Address);
			_inLog = _logger.CreateChild(Group.Label, "I");
			_outLog = _logger.CreateChild(Group.Label, "O");

			// cancellation treatment
			_onClosed = onClosing ?? throw new ArgumentNullException(nameof(onClosing));
			_isCancelled = cancellation;
			_closed = new CancellationTokenSource();
			// _isStopped combines the outer run state with this tunnel's close token, and it is
			// passed to the service start calls; the registration resets logger options as soon as
			// Close cancels the token.
			_isStopped = _isCancelled.CreateChild(_closed.Token);
			_closed.Token.Register(_logger.ResetOptions);

			// tunnel
			_service = tunnelService;
			// The inbound transport is created here so that closeInner always has it to wait on;
			// the outbound transport is created only after a binding has been chosen.
			_inbound = _service.CreateInboundTunnel(inboundSocket, Group.Protocol, _inLog, _audit);
		}

		/// <summary>
		/// Starts the tunnel.
		/// The tunnel is active until the <see cref="IsStopped"/> is true.
		/// </summary>
		/// <returns>true if the tunnel was succesfully started, false otherwise.</returns>
		public async Task<bool> StartAsync()
		{
			WriteWithParams(LogLevel.Info,
				"Starting tunnel ({0}) --'{1}'--> ({2}) --'{3}'--> ({4}).",
				RemoteEndPoint,
				Group.ProtocolDescription,
				Group.EndPoint.Port,
				Group.TargetDescription,
				Group.Target);

			_inLog.SelectForwarder(ForwardMode.InboundOpened);
			_outLog.SelectForwarder(ForwardMode.OutboundOpened);

			string resolvedServerName;
			ProxyEndpoint2 inboundBinding;
			Task outboundTask;
			// The service returns the server name the client sent, the selected binding, and a
			// task that is awaited below as completion of the inbound side.
			try
			{
				(resolvedServerName, inboundBinding, outboundTask)
					= await _service.StartInboundAsync(Group, _isStopped).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				LogErrorException(e, "Cannot start inbound tunnel due to");
				return false;
			}

			// The server name is checked first, so a rejected empty name never reaches the binding
			// check; a null name passes that check but still fails here if no binding was
			// selected.
			if (IsStopped || !validateServerName(resolvedServerName) || !validateBinding(inboundBinding, resolvedServerName))
				return false;

			_logger.SetPrefix(inboundBinding.FullName, "-");
			_inLog.SetPrefix(inboundBinding.FullName, "I");
			_outLog.SetPrefix(inboundBinding.FullName, "O");

			// For bindings that wait for negotiation, the inbound side must finish before any
			// outbound transport exists; otherwise the outbound side starts while the inbound side
			// is still negotiating.
			if (inboundBinding.WaitForNegotiate)
			{
				var inboundStartTask = await outboundTask
					.ContinueWith(handleStartErrors(DirectionInboundName))
					.ConfigureAwait(false);
				if (!inboundStartTask)
					return false;
			}

			// If Close has already cancelled, no outbound transport is created; if Close comes
			// later, closeInner finds _outbound already set and waits on it too.
			lock (_sync)
			{
				if (IsStopped)
					return false;

				_outbound = _service.CreateOutboundTunnel(
					inboundBinding.OutProtocol,
					_outLog,
					_audit);
			}

			// ContinueWith turns the start task into a bool: a fault is logged and gives false,
			// and a cancelled task or a stopped tunnel also gives false.
			var outboundStartTask = await _service
				.StartOutboundAsync(inboundBinding, resolvedServerName, _isStopped)
				.ContinueWith(handleStartErrors(DirectionOutboundName))
				.ConfigureAwait(false);
			if (!outboundStartTask)
				return false;

			// The same inbound task is awaited again; if it already finished above, the
			// continuation runs at once and rechecks IsStopped.
			var inboundAuthenticationTask = await outboundTask
				.ContinueWith(handleStartErrors(DirectionInboundName))
				.ConfigureAwait(false);
			if (!inboundAuthenticationTask)
				return false;

			// The negotiated TLS version and the client certificate can be checked only after both
			// sides have finished starting.
			if (!validateTlsNegotiatedValues(inboundBinding))
				return false;

			if (IsLogEnabled(LogLevel.Info))
			{
				WriteWithParams(LogLevel.Info,
					"Established tunnel ({0}) --'{1}'--> ({2}) --'{3}'--> ({4}).",
					RemoteEndPoint,
					TlsFormatHelpers.FormatProtocolFromCode(inboundBinding.InProtocol, (_inbound as ITunnelStatus)?.Cipher?.Protocol),
					Group.EndPoint.Port,
					TlsFormatHelpers.FormatProtocolFromCode(inboundBinding.OutProtocol, (_outbound as ITunnelStatus)?.Cipher?.Protocol),
					inboundBinding.OutEndPoint);
				// The endpoint line is written only when both local endpoints are known, because
				// it prints all four endpoints.
				if (IsLogEnabled(LogLevel.Debug)
					&& _inbound.LocalEndPoint != null
					&& _outbound.LocalEndPoint != null)
				{
					WriteWithParams(LogLevel.Debug,
						"Endpoints: IN=[{0}; {1}], OUT=[{2}; {3}].",
						_inbound.RemoteEndPoint,
						_inbound.LocalEndPoint,
						_outbound.LocalEndPoint,
						_outbound.RemoteEndPoint);
				}
			}

			_inLog.SelectForwarder(ForwardMode.Established);
			_outLog.SelectForwarder(ForwardMode.Established);
			_logger.SelectForwarder(ForwardMode.Established);

			_service.SetTimeout(inboundBinding.IdleTimeoutMs);

			if (TlsFormatHelpers.IsHttpProtocol(inboundBinding.InProtocol))
			{
				// Example: with X-Forwarded-For enabled and IgnoreHttpParserErrors unset,
				// modifiesRequest is true, so parser errors are not ignored; with no rewrites and
				// no setting, they are ignored; an explicit setting always wins.
				var modifiesRequest = inboundBinding.HasHostOverride
					|| inboundBinding.HttpXRealIp
					|| inboundBinding.HttpXForwardedFor
					|| inboundBinding.HttpXSslCert.HasValue;

				var ignoreParserErrors = inboundBinding.IgnoreHttpParserErrors ?? !modifiesRequest;
				// Both transports share one ResponseChannel, which closeInner disposes.
				_httpManager = new ResponseChannel(ignoreParserErrors, inboundBinding.IdleTimeoutMs);
				((IRecordWriter)_inbound).Initialize(_httpManager, inboundBinding);
				((IRecordSender)_outbound).Initialize(_httpManager, inboundBinding);
			}

			// start forwarding in both directions
			_inForwardTask = new TaskCompletionSource();
			_outForwardTask = new TaskCompletionSource();
			// The loops are not awaited, so StartAsync returns true while they run; the
			// continuation only logs faults.
			startForwarding(_inbound, _outbound, ForwardDirection.Incoming, _inForwardTask).ContinueWith(handleForwardingErrors(DataForwardingInfoFormatInbound));
			startForwarding(_outbound, _inbound, ForwardDirection.Outgoing, _outForwardTask).ContinueWith(handleForwardingErrors(ReverseFlowLabel));
			return true;
		}

		private Func<Task, bool> handleStartErrors(string direction)
		{
			return t =>
			{
				// A task that did not fault still fails the start when the tunnel was stopped
				// meanwhile or the task was cancelled.
				if (!t.IsFaulted)
					return !IsStopped && !t.IsCanceled;

				LogErrorExceptionFormat(t.Exception, "Cannot start {0} tunnel due to", direction);

				return false;
			};
		}

		private Action<Task> handleForwardingErrors(string direction)
		{
			return t =>
			{
				if (!t.IsFaulted)
					return;

				LogErrorExceptionFormat(t.Exception, "Forwarding task failed ({0})", direction);
			};
		}

		/// <summary>
		/// Each loop reads into the reader's buffer and awaits the whole write before it reads
		/// again, so the buffer is never overwritten while the writer still uses it. The loop ends
		/// when the peer sends zero bytes, when the tunnel stops, or when the writer is closing or
		/// disconnected.
		/// </summary>
		private async Task startForwarding(
			ITransport reader,
			ITransport writer,
			ForwardDirection name,
			TaskCompletionSource tcs
		)
		{
			var operation = "forwarding";
			try
			{
				while (!IsStopped)
				{
					operation = "receiving";
					var received = await reader.ReadAsync().ConfigureAwait(false);
					if (received == 0 || IsStopped)
						break;

					if (writer.IsClosing || writer.IsDisconnected)
					{
						WriteWithParams(LogLevel.Debug, "Received {0} bytes on {1} tunnel, but {2} tunnel is already closed.", received, name.First, name.Second);
						break;
					}

					WriteWithTwoArgs(LogLevel.Debug, "Forwarding {0} bytes ({1}).", received, name.Third);

					Log(LogLevelTrace, name.Third, reader.Buffer.Array, 0, received);

					operation = "sending";
					var send = writer.WriteAsync(reader.Buffer.Slice(0, received)).ConfigureAwait(false);

					await send;
				}
			}
			catch (Exception e)
			{
				var lastEx = e;
				// Walks the inner-exception chain; a timeout, or a TLS unexpected-message error,
				// at any depth ends the loop without an error entry, and the finally still runs.
				while (lastEx != null)
				{
					if (lastEx is TimeoutException
						|| lastEx is TlsException { Category: ErrorCategory.UnexpectedMessage }
						)
					{
						return;
					}

					lastEx = lastEx.InnerException;
				}

				LogErrorExceptionFormat(e, "Error while {0} data ({1})", operation, name.Third);
			}
			finally
			{
				try
				{
					WriteWithTwoArgs(LogLevel.Debug, "Forwarding from {0} tunnel finished ({1}).", name.First, name.Third);
				}
				finally
				{
					// The loop's task is completed before Close, because closeInner waits on this
					// task and would otherwise wait until the timeout.
					tcs.TrySetResult();
					Close();
				}
			}
		}

		/// <summary>
		/// Closes the tunnel and returns the <see cref="Task"/> that completes when the <see cref="Tunnel"/> is closed.
		/// </summary>
		public Task Close(TimeSpan? closeTimeout = null)
		{
			// Only the first call cancels and starts closeInner; later calls get Completion, which
			// finishes when that first close is done.
			lock (_sync)
			{
				if (_closed.IsCancellationRequested)
					return _tunnelTask.Task;

				_closed.Cancel();
			}

			// With no explicit timeout, the handshake timeout from the settings is used.
			return closeInner(closeTimeout ?? _settings.HandshakeTimeout);
		}

		private async Task closeInner(TimeSpan closeTimeout)
		{
			try
			{
				WriteWithArg(LogLevel.Debug, "Closing tunnel from {0}.", RemoteEndPoint);

				_logger.ResetOptions();
				_inLog.ResetOptions();
				_outLog.ResetOptions();

				Task inboundTask = null;
				try
				{
					// Each side is waited on inside its own try, so a failure on the inbound side
					// does not skip the outbound one; null tasks cover a close that happens before
					// forwarding or outbound creation.
					inboundTask = _inbound.WaitWithTimeout(_inForwardTask?.Task, closeTimeout);
				}
				catch (Exception e)
				{
					LogFatal("Error while closing inbound tunnel: {0}", ExceptionExtensions.UnwrapSingleAggregate(e));
				}

				Task outboundTask = null;
				try
				{
					outboundTask = _outbound?.WaitWithTimeout(_outForwardTask?.Task, closeTimeout);
				}
				catch (Exception e)
				{
					LogFatal("Error while closing outbound tunnel: {0}", ExceptionExtensions.UnwrapSingleAggregate(e));
				}

				Task closeTask = null;
				try
				{
					// Awaiting WhenAll rethrows only the first exception, so closeTask.Exception,
					// which holds all of them, is logged when it is available.
					await (closeTask = Task.WhenAll(
						inboundTask ?? Task.CompletedTask,
						outboundTask ?? Task.CompletedTask)).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					if (closeTask?.Exception == null)
						LogFatal("Error while closing tunnel: {0}", ExceptionExtensions.UnwrapSingleAggregate(e));
					else
						LogFatal("Error while closing tunnel: {0}", ExceptionExtensions.UnwrapSingleAggregate(closeTask.Exception));
				}

				_httpManager?.Dispose();
				LogAuditInfo("Closed");
				// Example: 2300 ms elapsed is reported as a duration of 3 seconds.
				LogAuditVerbose($"Duration {TaskAndStringExtensions.CeilingToSecond(TimeSpanExtensions.FromMilliseconds(Elapsed))}");
				WriteWithArg(LogLevel.Info, "Tunnel from {0} closed.", RemoteEndPoint);
			}
			finally
			{
				try
				{
					// The nested finally blocks make sure the owner callback runs even if logging
					// failed, and that Completion is set even if the callback throws.
					_onClosed(Id, _isCancelled);
				}
				finally
				{
					_tunnelTask.TrySetResult();
				}
			}
		}

		private bool validateTlsNegotiatedValues(ProxyEndpoint2 binding)
		{
			// Non-TLS bindings, and inbound transports that expose no TLS status, pass without
			// checks.
			if (!TlsFormatHelpers.IsTlsProtocol(binding.InProtocol))
				return true;

			var inboundTls = _inbound as ITunnelStatus;
			if (inboundTls == null)
				return true;

			if (!TlsFormatHelpers.IsVersionAllowed(inboundTls.Cipher.Protocol, binding.InTlsVersion))
			{
				WriteWithArg(LogLevel.Error, "Inbound tunnel negotiated TLS version not specified by its definition. It is caused by misconfiguration of inbound TLS versions for {0}.", binding.InEndPoint);
				return false;
			}

			CertificateInfo clientCertificate = inboundTls.Options?.LeafCertificate;
			if (clientCertificate != null)
				WriteWithTwoArgs(LogLevel.Debug, "Received client certificate: {0} ({1}).", clientCertificate.GetSubject(), clientCertificate.Thumbprint);

			// A client certificate matters only when the binding asks for one; IsAccepted decides
			// based on the negotiated options, and the warning tells a missing certificate apart
			// from a rejected one.
			if (binding.RequestClientCertificate)
			{
				if (!binding.ClientCertificates.IsAccepted(inboundTls.Options))
				{
					if (clientCertificate == null)
						WriteMessage(LogLevelWarn, "Rejecting connection: No client certificate provided.");
					else
						WriteWithArg(LogLevelWarn, "Rejecting connection: Provided client certificate not accepted ({0}).", clientCertificate.Thumbprint);

					return false;
				}
			}

			return true;
		}

		private bool validateBinding(ProxyEndpoint2 binding, string serverName)
		{
			if (binding != null)
				return true;

			// The warning text depends on the group kind: single-definition groups report the
			// server name that failed to match.
			if (Group.IsSingleDefinition)
			{
				if (string.IsNullOrEmpty(serverName))
					WriteMessage(LogLevelWarn, "No tunnel definition can be selected for empty server name.");
				else
					WriteMessage(LogLevelWarn, $"No tunnel definition matches specified server name ('{serverName}').");
			}
			else
			{
				WriteMessage(LogLevelWarn, "No tunnel definition was selected.");
			}

			return false;
		}

		/// <summary>
		/// Checks apply only to single-definition groups. A null name is warned about but allowed;
		/// an empty name is allowed only when the protocol's multi-name flag is set; any other name
		/// is logged and accepted.
		/// </summary>
		private bool validateServerName(string serverName)
		{
			if (!Group.IsSingleDefinition)
				return true;

			var header = TlsFormatHelpers.GetSniLabel(Group.Protocol);

			if (serverName == null)
			{
				WriteMessage(LogLevelWarn, $"Client did not provide {header}.");
				return true;
			}

			if (serverName.Length == 0 && !TlsFormatHelpers.GetMultiNameFlag(Group.Protocol))
			{
				WriteMessage(LogLevelWarn, $"Client provided empty {header}, which is not allowed. Closing the tunnel.");

				return false;
			}

			WriteWithTwoArgs(LogLevel.Info, "Received {0}: '{1}'.", header, serverName);
			return true;
		}

		public bool IsLogEnabled(LogLevel level)
		{
			return _logger.IsEnabledFor(level);
		}

		/// <summary>
		/// Swallows every exception, because the close path calls it from its own catch blocks and
		/// a logging failure there must not stop the close.
		/// </summary>
		public void LogFatal(string format, params object[] args)
		{
			try
			{
				if (!IsLogEnabled(LogLevelFatal))
					return;

				_logger.Log(LogLevelFatal, string.Format(format, args));
			}
			catch
			{
				// ignore logging errors
			}
		}

		public void LogErrorException(Exception exception, string message)
		{
			if (!IsLogEnabled(LogLevel.Error))
				return;

			// When errors are downgraded, they are logged only if Debug is also enabled.
			if (_logger.DowngradeErrors && !IsLogEnabled(LogLevel.Debug))
				return;

			_logger.LogException(exception, message);
		}

		public void LogErrorExceptionFormat(Exception exception, string format, params object[] args)
		{
			if (!IsLogEnabled(LogLevel.Error))
				return;

			if (_logger.DowngradeErrors && !IsLogEnabled(LogLevel.Debug))
				return;

			_logger.LogException(exception, string.Format(format, args));
		}

		public void WriteMessage(LogLevel level, string message)
		{
			if (!IsLogEnabled(level))
				return;

			_logger.Log(level, message);
		}

		public void WriteWithArg(LogLevel level, string format, object arg1)
		{
			if (!IsLogEnabled(level))
				return;

			_logger.Log(level, string.Format(format, arg1));
		}

		public void WriteWithTwoArgs(LogLevel level, string format, object arg1, object arg2)
		{
			if (!IsLogEnabled(level))
				return;

			_logger.Log(level, string.Format(format, arg1, arg2));
		}

		public void WriteWithParams(LogLevel level, string format, params object[] args)
		{
			if (!IsLogEnabled(level))
				return;

			_logger.Log(level, string.Format(format, args));
		}

		/// <summary>
		/// Dumps count bytes from offset at the given level, but only when that level is enabled.
		/// </summary>
		private void Log(LogLevel level, string message, byte[] buffer, int offset, int count)
		{
			if (!IsLogEnabled(level))
				return;

			_logger.LogBytes(level, message, buffer, offset, count);
		}

		/// <summary>
		/// Audit entries are written with no level check, unlike the logger helpers.
		/// </summary>
		private void LogAuditInfo(string message)
		{
			_audit.Log(message);
		}

		private void LogAuditVerbose(string message)
		{
			_audit.LogVerbose(message);
		}
	}
}
