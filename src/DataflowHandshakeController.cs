/*
 * Drives one TLS 1.3 handshake through a dataflow channel and exposes its outcome as a single
 * task. StartHandshakeAsync creates the shared completion source once, takes a context from the
 * channel and hands a role-specific start message to the handshake message node.
 * ProcessHandshakeMessageAsync then feeds each resulting record through ProcessRecordAsync, which
 * updates m_connectionState and completes or fails that source. After completion, each new key
 * set's record counter is watched, and when it completes a key update is sent through the same
 * node. HandshakeTask and SendNewSessionTicketAsync require StartHandshakeAsync to have run first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Utils.Functional;

internal class DataflowHandshakeController : ControllerBase, IAsyncDisposable, IDisposable
{
	public const string StartFailedMessage = "Could not start handshake. Handshake dataflow node rejected initial message.";
	public const string TaskUnavailableMessage = "Handshake task is not available. Use method StartHandshakeAsync first!";
	public const string UnknownFailureMessage = "Handshake failed for unknown reason.";
	/// <summary>
	/// Prepended to an exception's message by ErrorTextFor.
	/// </summary>
	public const string FailurePrefix = "Handshake failed due to: ";
	public const string TimeoutMessage = "The handshake has timed out.";

	private const string FallbackLogName = "DataflowHandshakeController";

	/// <summary>
	/// Holds at most one completion source, set once by StartHandshakeAsync; its Value stays null
	/// until then, which makes ProcessRecordAsync and ReportHandshakeFail return early.
	/// </summary>
	private readonly ResultCell<CompletionSource<Tls13Result<TlsVersion>>> m_handshakeTaskLazy;

	private readonly Func<Tls13Result<HandshakeMessage3>, IContext, Task<int>> m_defaultHandshakeMessageNode;
	private string m_logName;

	private readonly IChannel2 m_tlsDataFlowChannel;
	/// <summary>
	/// Set by ShutdownAsync; every public member checks it through EnsureNotDisposed.
	/// </summary>
	private volatile bool m_disposingMarker;
	private volatile StateId m_connectionState;
	/// <summary>
	/// Used by CheckReadnessToStart as a countdown seeded from the request's PendingCount; null
	/// while no countdown is running.
	/// </summary>
	private int? m_handshakeTimeoutTimerTaskId;
	private readonly EndPointRole m_endPointRole;
	private readonly TlsConnectionInfo m_tlsConnectionInfo;
	private readonly bool m_isServer;

	/// <summary>
	/// Keeps only the first error seen while a hello is outstanding, so a later terminal failure
	/// can report it alongside its own exception.
	/// </summary>
	private Tls13Error m_deferredError;
	/// <summary>
	/// The counter currently being watched; compared by reference so a new watch starts only when
	/// the keys carry a different counter instance.
	/// </summary>
	private RecordCounter m_recordCounter;
	/// <summary>
	/// Cancels the wait on the previously watched counter, both when keys change and on shutdown.
	/// </summary>
	private CancellationTokenSource m_maxRecordCountReachedTaskCancellationSource;

	public DataflowHandshakeController(
		IChannel2 tlsDataFlowChannel,
		Func<Tls13Result<HandshakeMessage3>, IContext, Task<int>> handshakeMessageNode,
		EndPointRole endPointRole,
		TlsConnectionInfo tlsConnectionInfo,
		bool isServer = false)
	{
		if (tlsDataFlowChannel is null) throw new ArgumentNullException(nameof(tlsDataFlowChannel));
		if (handshakeMessageNode is null) throw new ArgumentNullException(nameof(handshakeMessageNode));
		if (tlsConnectionInfo is null) throw new ArgumentNullException(nameof(tlsConnectionInfo));
		// The enum's default value is rejected, so the role must be given explicitly.
		if (endPointRole == default(EndPointRole)) throw new ArgumentException(nameof(endPointRole));

		m_tlsDataFlowChannel = tlsDataFlowChannel;
		m_defaultHandshakeMessageNode = handshakeMessageNode;
		m_endPointRole = endPointRole;
		m_tlsConnectionInfo = tlsConnectionInfo;
		m_isServer = isServer;
		m_connectionState = StateId.Initial;
		m_handshakeTaskLazy = new ResultCell<CompletionSource<Tls13Result<TlsVersion>>>();
		m_disposingMarker = false;
		m_handshakeTimeoutTimerTaskId = default;
		m_deferredError = null;
		m_recordCounter = null;
		m_maxRecordCountReachedTaskCancellationSource = null;
	}

	/// <summary>
	/// Returns a snapshot of the volatile state without waiting for any record processing.
	/// </summary>
	public virtual Task<StateId> GetHandshakeStateAsync()
	{
		EnsureNotDisposed();

		return TaskExtensions.ToCompletedTask(m_connectionState);
	}

	public virtual Task<Tls13Result<TlsVersion>> StartHandshakeAsync(ClientHelloMessage handshakeSettings)
	{
		EnsureNotDisposed();

		if (handshakeSettings is null)
		{
			throw new ArgumentNullException(nameof(handshakeSettings));
		}

		// A second call after the handshake started returns the existing task and ignores the new
		// settings.
		CompletionSource<Tls13Result<TlsVersion>> handshakeTask = m_handshakeTaskLazy.Value;

		if (handshakeTask is not null)
		{
			return handshakeTask.Task;
		}

		// TrySet succeeds only while the cell is still null, so when two callers race only one
		// starts the operation; the other falls through to return the winner's task.
		if (m_handshakeTaskLazy.TrySet(new CompletionSource<Tls13Result<TlsVersion>>(), (current, _) => current is null))
		{
			return StartHandshakeOperationAsync(handshakeSettings);
		}

		return m_handshakeTaskLazy.Value.Task;
	}

	public async Task ProcessHandshakeMessageAsync(Tls13Result<IHandshakeState> message, IContext context)
	{
		try
		{
			if (message.HasError)
			{
				// A failed message is treated as one failed record so it takes the same failure
				// path as an error inside a record.
				await ProcessRecordAsync(OutcomeExtensions.CastFailure<NextState>(message.Error), context).ConfigureAwait(false);
				return;
			}

			IHandshakeState handshakeState = message.Value;
			int count = handshakeState.Records.Count;

			for (int i = 0; i < count; i++)
			{
				await ProcessRecordAsync((Tls13Result<NextState>)handshakeState.Records[i], context).ConfigureAwait(false);
			}

			// HandshakeTask throws before StartHandshakeAsync; that exception lands in the catch
			// below, where ReportHandshakeFail does nothing and the request is failed instead.
			if (!HandshakeTask.IsCompleted)
			{
				// Only while the handshake is still pending is the request completed, with the
				// value -2; once complete, the request is left to whatever the record handlers did
				// with the context.
				context.Request.SetResult(-2);
			}
		}
		catch (Exception ex)
		{
			LogWriter.Write(context.Log, LogLevel.Error, "TLS", "An error occurred during handshake:", ex);
			ReportHandshakeFail(ex);
			context.Request.SetException(ex);
		}
	}

	public async Task SendNewSessionTicketAsync()
	{
		EnsureNotDisposed();

		// Rethrows the handshake's failure, so a ticket is sent only after a successful handshake.
		await HandshakeTask.ConfigureAwait(false);

		try
		{
			IContext context = await m_tlsDataFlowChannel.ReceiveMessageAsync().ConfigureAwait(false);

			await m_defaultHandshakeMessageNode(OutcomeExtensions.CastValue<HandshakeMessage3>(SessionTicketPseudoMessage.Instance), context)
				.ConfigureAwait(false);

			// Waits until the node completes the request, so the caller returns only once the
			// ticket message has been handled.
			await context.Request.Task.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ExceptionHelper2.HandleExceptionWithMessage("HandshakeController-SendNewSessionTicketAsync method failed", ex);
			throw;
		}
	}

	public async ValueTask DisposeAsync()
	{
		await ShutdownAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Blocks the calling thread until shutdown finishes.
	/// </summary>
	public void Dispose() => DisposeAsync().AsTask().Wait();

	public string Name
	{
		get
		{
			EnsureNotDisposed();

			// The setter rejects null and empty values, so the fallback applies only until a name
			// is assigned.
			return m_logName ?? FallbackLogName;
		}
		set
		{
			EnsureNotDisposed();

			if (string.IsNullOrEmpty(value))
				throw new ArgumentException(nameof(value));

			m_logName = value;
		}
	}

	public Task HandshakeTask
	{
		get
		{
			EnsureNotDisposed();

			CompletionSource<Tls13Result<TlsVersion>> handshakeTask = m_handshakeTaskLazy.Value;

			if (handshakeTask is null)
			{
				// Thrown when StartHandshakeAsync has not created the completion source yet.
				throw new InvalidOperationException(TaskUnavailableMessage);
			}

			return handshakeTask.Task;
		}
	}

	public override string ToString()
	{
		EnsureNotDisposed();

		return Name ?? FallbackLogName;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (m_disposingMarker)
		{
			ExceptionHelper2.ThrowDisposed(GetType());
		}
	}

	protected virtual async ValueTask ShutdownAsync()
	{
		// Cancelling the counter wait makes InitiateKeyUpdateAsync see a cancelled task and return
		// without sending a key update.
		m_maxRecordCountReachedTaskCancellationSource?.Cancel();

		m_disposingMarker = true;
		await CompletedTasks.Completed.ConfigureAwait(false);
	}

	private async Task<Tls13Result<TlsVersion>> StartHandshakeOperationAsync(ClientHelloMessage handshakeSettings)
	{
		try
		{
			IContext context = await m_tlsDataFlowChannel.ReceiveMessageAsync().ConfigureAwait(false);

			HandshakeMessage3 startMessage;
			// Any role other than Client starts as a server.
			if (m_endPointRole != EndPointRole.Client)
			{
				startMessage = new ServerHandshakeStartMessage(handshakeSettings);
			}
			else
			{
				startMessage = new ClientStartHandshakeMessage(handshakeSettings);
			}

			Tls13Result<HandshakeMessage3> localMessage = OutcomeExtensions.CastValue<HandshakeMessage3>(startMessage);

			await m_defaultHandshakeMessageNode(localMessage, context).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ReportHandshakeFail(ex);
		}

		// When obtaining the context or the start node throws, the failure is recorded on the
		// handshake task instead. Awaiting that task then surfaces it to the caller.
		return await m_handshakeTaskLazy.Value.Task.ConfigureAwait(false);
	}

	/// <summary>
	/// Before the handshake completes, records decide its outcome; afterwards they only refresh
	/// m_connectionState and the watched record counter, which covers post-handshake key changes.
	/// </summary>
	private async Task ProcessRecordAsync(Tls13Result<NextState> record, IContext context)
	{
		try
		{
			EnsureNotDisposed();

			if (m_handshakeTaskLazy.Value is null)
			{
				return;
			}

			if (m_handshakeTaskLazy.Value.Task.IsCompleted)
			{
				if (record.HasValue)
				{
					m_connectionState = record.Value.Kind;
				}

				TrackRecordCounter(record);
				return;
			}

			await record.Match<Task>(
				error => HandleFailureAsync(error, context.Request),
				nextState => HandleRecordAsync(nextState, context)).ConfigureAwait(false);

			// The record that completed the handshake also starts watching its keys' counter.
			if (m_handshakeTaskLazy.Value.Task.IsCompleted)
			{
				TrackRecordCounter(record);
			}
		}
		catch (Exception ex)
		{
			LogWriter.Write(context.Log, LogLevel.Error, "TLS", "An error occurred during handshake:", ex);
			ReportHandshakeFail(ex);
		}
	}

	/// <summary>
	/// Ignores errors, Closed and Closing states and records without keys; only the keys of a live
	/// state carry a counter worth watching.
	/// </summary>
	private void TrackRecordCounter(Tls13Result<NextState> record)
	{
		if (record.HasError)
		{
			return;
		}

		NextState nextState = record.Value;

		if (nextState.Kind == StateId.Closed)
		{
			return;
		}

		if (nextState.Kind == StateId.Closing || nextState.Keys.IsEmpty)
		{
			return;
		}

		RecordCounter recordCounter = nextState.Keys.GetValue().RecordCounter;

		if (ReferenceEquals(m_recordCounter, recordCounter))
		{
			return;
		}

		m_maxRecordCountReachedTaskCancellationSource?.Cancel();
		m_maxRecordCountReachedTaskCancellationSource = new CancellationTokenSource();

		// When the counter's completion task finishes, or the wait is cancelled,
		// InitiateKeyUpdateAsync runs with the finished task.
		TaskExtensions.ObserveExceptions(
			TaskExtensions.ContinueWithTaskResult<HandshakeRoles, Task>(
				recordCounter.CompletionTask.WaitAsync(m_maxRecordCountReachedTaskCancellationSource.Token),
				InitiateKeyUpdateAsync));

		m_recordCounter = recordCounter;
	}

	private async Task InitiateKeyUpdateAsync(Task<HandshakeRoles> maxRecordsReachedTask)
	{
		try
		{
			// A cancelled wait means the counter was superseded or the controller shut down, so no
			// key update is sent.
			if (maxRecordsReachedTask.IsCanceled || maxRecordsReachedTask.IsFaulted)
			{
				ExceptionHelper2.HandleExceptionWithMessage("HandshakeController-initiateKeyUpdate maxRecordsReachedTask failed", maxRecordsReachedTask.Exception);
				return;
			}

			IContext context = await m_tlsDataFlowChannel.ReceiveMessageAsync().ConfigureAwait(false);

			await m_defaultHandshakeMessageNode(OutcomeExtensions.CastValue<HandshakeMessage3>(new InitKeyUpdatePseudoMessage()), context)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ExceptionHelper2.HandleExceptionWithMessage("HandshakeController-initiateKeyUpdate method failed", ex);
		}
	}

	private async Task HandleRecordAsync(NextState nextState, IContext context)
	{
		try
		{
			m_connectionState = nextState.Kind;
			CompleteHandshakeIfFinished();

			// On completion a client closes the context while a server leaves it open.
			if (HandshakeTask.IsCompleted)
			{
				if (m_isServer == false)
				{
					context.Close();
				}

				return;
			}

			// CheckReadnessToStart is evaluated before m_isServer, so the countdown advances for
			// servers too even though only clients act on it.
			if (CheckReadnessToStart(context) == false || m_isServer)
			{
				return;
			}

			context.Close();

			// The channel must be a ChannelReceiver here; otherwise the cast throws and the
			// handshake is failed by the catch below.
			await ((ChannelReceiver)m_tlsDataFlowChannel).ReadAsync(ChannelOption.Default).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ReportHandshakeFail(ex);
		}
	}

	/// <summary>
	/// Counts records against the request's PendingCount: with PendingCount 3, calls leave 2, then
	/// 1, then 0, and the third call returns true and resets the countdown to null.
	/// </summary>
	private bool CheckReadnessToStart(IContext context)
	{
		if (m_handshakeTimeoutTimerTaskId.HasValue == false)
		{
			m_handshakeTimeoutTimerTaskId = context.Request.PendingCount;
		}

		--m_handshakeTimeoutTimerTaskId;

		if (m_handshakeTimeoutTimerTaskId == 0)
		{
			m_handshakeTimeoutTimerTaskId = null;
			return true;
		}

		return false;
	}

	private void CompleteHandshakeIfFinished()
	{
		switch (m_connectionState)
		{
			case StateId.ClientConnected:
			case StateId.ServerConnected:
				// Acquired before the result is set; if the task had already faulted or been
				// cancelled, the acquisition is released again below.
				m_tlsConnectionInfo.TryAcquire();

				if (m_handshakeTaskLazy.Value.TrySetResult((Tls13Result<TlsVersion>)TlsVersion.TLS13))
				{
					return;
				}

				if (m_handshakeTaskLazy.Value.Task.IsFaulted || m_handshakeTaskLazy.Value.Task.IsCanceled)
				{
					m_tlsConnectionInfo.TryRelease();
				}
				return;

			case StateId.ClientFailed:
			case StateId.ServerFailed:
				// A null exception makes ReportHandshakeFail use UnknownFailureMessage.
				ReportHandshakeFail(null);
				return;

			default:
				return;
		}
	}

	private async Task HandleFailureAsync(Tls13Error failure, IDataRequest request)
	{
		try
		{
			// While a hello is outstanding, an error on a Default2 request does not end the
			// handshake; only the first such error is kept.
			if (request.Kind == HandshakeRoles.Default2 &&
				(m_connectionState == StateId.ClientHelloSent || m_connectionState == StateId.ServerHelloSent))
			{
				if (m_deferredError is null)
				{
					m_deferredError = failure;
				}

				return;
			}

			// A downgrade-required failure completes the task with a failed result rather than an
			// exception, after the request's task has been awaited.
			if (TaskExceptionExtensions.IsDowngradeRequiredFailure(failure))
			{
				if (request.Task is not null)
				{
					await FuncUtils.InvokeSafeAsync<int>(() => request.Task).ConfigureAwait(false);
				}

				m_handshakeTaskLazy.Value.TrySetResult((Tls13Result<TlsVersion>)failure);
				return;
			}

			Optional<Exception> innerException = failure.InnerException;
			Optional<Alert> alert = failure.Alert;

			// The inner exception is preferred; without one, a Tls13Exception is built from the
			// alert's description or UnknownFailureMessage.
			Exception exception = innerException.GetValueOrDefault(
				new Tls13Exception(alert.Match<string>(a => a.GetDescription(), () => UnknownFailureMessage), alert));

			if (m_deferredError is not null && m_deferredError.InnerException.HasValue)
			{
				exception = new AggregateException(exception, m_deferredError.InnerException.GetValue());
			}

			ReportHandshakeFail(exception);
		}
		catch (Exception ex)
		{
			ReportHandshakeFail(ex);
		}
	}

	private void ReportHandshakeFail(Exception taskExOrNull)
	{
		CompletionSource<Tls13Result<TlsVersion>> handshakeTask = m_handshakeTaskLazy.Value;

		// The first reported failure wins; later reports and reports before the handshake started
		// are ignored.
		if (handshakeTask is null || handshakeTask.Task.IsCompleted)
		{
			return;
		}

		if (taskExOrNull is not null)
		{
			ExceptionHelper2.HandleExceptionWithMessage("Handshake task completed - exception: ", taskExOrNull);
		}

		// Timeout errors get a fixed message and the Timeout category; other errors get
		// ErrorTextFor, e.g. a message "Connection reset" becomes "Handshake failed due to:
		// Connection reset".
		Tls13HandshakeException dr = NetworkHelpers.IsTimeoutError(taskExOrNull)
			? new Tls13HandshakeException(TimeoutMessage, taskExOrNull, ErrorCategory.Timeout)
			: new Tls13HandshakeException(ErrorTextFor(taskExOrNull), taskExOrNull);

		m_handshakeTaskLazy.Value.TrySetException(dr);
	}

	private static string ErrorTextFor(Exception handshakeTaskException) => handshakeTaskException is null
		? UnknownFailureMessage
		: StringFormatter.Format("{0}{1}", FailurePrefix, handshakeTaskException.Message);
}
