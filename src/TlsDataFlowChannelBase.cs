/*
 * Implements an abstract TLS 1.3 channel that turns reads, writes, key changes and shutdown into
 * request objects, and hands them to abstract record methods that derived classes implement. Each
 * request is converted to a context by RecordConverter and kept in an active list until it is
 * processed or cancelled. Received application payloads are copied into the caller's segment, or
 * queued in PendingBuffers for later reads, in arrival order. Failures go through
 * HandleExceptionAsync and InvalidateChannelAsync, which close the shared DataFlowState, cancel
 * pending requests and forward the error to ExceptionHandler. FlushAsync runs shutdown once: it
 * awaits the last send, sends close_notify and waits, bounded by PollTimeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.Compatibility;
using Rebex.Utils.Functional;

/// <summary>
/// The three public SendAsync overloads each take a different step type and finish the request that
/// step carries. ExecuteStepAsync hands this instance to a step's Accept.
/// </summary>
internal abstract class TlsDataFlowChannelBase : IChannel2, IChannel, IAsyncReadWriter, IBufferedChannel, IDisposable, IAsyncDisposable, IAsyncReader, ChannelReceiver, IReadableFlow
{
	#region Fields

	/// <summary>
	/// SendRecord throws with this text when a handshake or alert message carries no data. Empty
	/// data is accepted for other content types.
	/// </summary>
	public const string EmptyHandshakeDataError = "Send operation failed. Data for handshake message/alert should not be empty.";

	/// <summary>
	/// Used only by the DEBUG-only CheckDisposed assertion.
	/// </summary>
	private static readonly string DisposedMessage;

	/// <summary>
	/// Built once in the static constructor and shared by every instance. RunReceiveLoopAsync sends
	/// it when shutting down.
	/// </summary>
	protected static readonly ProtocolMessage CloseNotifyMessage;

	/// <summary>
	/// Passed to the DataFlowState throw helpers, so disposed and read-closed errors surface as
	/// general TLS 1.3 exceptions.
	/// </summary>
	protected static readonly Func<Exception, Exception> ExceptionWrapper;

	/// <summary>
	/// Unread remainder of the payload being consumed. It shrinks as CopyBufferedData copies bytes
	/// out of it.
	/// </summary>
	private ByteSegment<byte> currentPayload;

	/// <summary>
	/// Whole segment behind currentPayload. It is released once the remainder is empty, or in
	/// DisposeBuffers.
	/// </summary>
	private ByteSegment<byte> currentPayloadBuffer;

	/// <summary>
	/// Starts at -1, so the first NextSequenceNumber call returns 0.
	/// </summary>
	private long sequenceNumber;

	/// <summary>
	/// Copied from the last completed session and passed to CreateSendRecord when ReceiveRecord
	/// builds the next read.
	/// </summary>
	private bool hasPayload;

	/// <summary>
	/// Set by SendRecord and cleared by ProcessHandshakeAsync when the finished request has the
	/// same Id. While requests are active, CloseAsync cancels this operation instead of disposing
	/// the old keys.
	/// </summary>
	private SendOperation currentSendOperation;

	/// <summary>
	/// Requests moved out of activeRequests by CancelPendingMessages accumulate here through
	/// Concat.
	/// </summary>
	private IEnumerable<IDataRequest> pendingRecords;

	private readonly DataFlowState flowState;
	private readonly Func<IDataRequest, IContext> recordConverter;
	private readonly Queue<ByteSegment<byte>> pendingBuffers;
	private readonly List<DataRequest> activeRequests;
	private readonly ConnectionTimeouts options;
	private readonly int channelId;

	private CancellationTokenSource receiveCancellationSource;
	private CancellationTokenSource shutdownCancellationSource;

	private Func<Tls13Error, IContext, Task> exceptionHandler;

	/// <summary>
	/// Current traffic keys. CloseAsync replaces them and disposes the previous ones when no
	/// operation is in flight.
	/// </summary>
	private Optional<TrafficKeyStateBase> outputSegments;

	private IScopedLogger logger;

	/// <summary>
	/// Starts as a completed task. FlushAsync awaits it before sending close_notify, and the
	/// downgrade path attaches it to the exception.
	/// </summary>
	private ResultCell<Task> lastSendTask;

	private bool isHandshaking;
	#endregion Fields

	static TlsDataFlowChannelBase()
	{
		DisposedMessage = StringFormatter.Format("TLS 1.3: Cannot access a disposed instance ({0}).", "TlsDataFlowChannelBase");
		CloseNotifyMessage = CreateCloseNotifyMessage();
		ExceptionWrapper = new Func<Exception, Exception>(Rebex.Net.Tls13.Tls13Exception.CreateGeneralTls13Exception);
	}

	/// <summary>
	/// Reads all collaborators from the broker. The cancellation sources created here are
	/// channel-wide and are never disposed by ProcessHandshakeAsync.
	/// </summary>
	protected TlsDataFlowChannelBase(ChannelBroker settings)
	{
		if (settings == null)
			throw new ArgumentNullException("tlsDataFlowChannelData");

		channelId = settings.ContextId;
		flowState = new DataFlowState();
		OutputSegments = Optional<TrafficKeyStateBase>.None;
		Logger = settings.Log;
		recordConverter = settings.NetworkContextFactory;
		ExceptionHandler = FuncUtils.Wrap<Tls13Error, IContext>(settings.MessageSender);
		options = settings.ChannelSettings.Timeouts;
		pendingBuffers = new Queue<ByteSegment<byte>>();
		LastSendTask = new ResultCell<Task>(CompletedTasks.Completed);
		sequenceNumber = -1;
		activeRequests = new List<DataRequest>();
		IsHandshaking = false;
		ShutdownCancellationSource = new CancellationTokenSource();
		ReceiveCancellationSource = new CancellationTokenSource();
		pendingRecords = Enumerable.Empty<IDataRequest>();
		// Both payload fields start empty, so HasBufferedData is false until a payload is stored.
		currentPayloadBuffer = currentPayload = ByteSegment<byte>.Empty;
	}

	public abstract string ChannelName { get; }

	protected abstract bool IsEncrypted { get; }

	public int ChannelId
		=> channelId;

	protected DataFlowState FlowState
		=> flowState;

	protected CancellationTokenSource ReceiveCancellationSource
	{
		get => receiveCancellationSource;
		private set => receiveCancellationSource = value;
	}

	public CancellationTokenSource ShutdownCancellationSource
	{
		get => shutdownCancellationSource;
		private set => shutdownCancellationSource = value;
	}

	protected Func<IDataRequest, IContext> RecordConverter
		=> recordConverter;

	protected Queue<ByteSegment<byte>> PendingBuffers
		=> pendingBuffers;

	protected Func<Tls13Error, IContext, Task> ExceptionHandler
	{
		get => exceptionHandler;
		private set => exceptionHandler = value;
	}

	protected Optional<TrafficKeyStateBase> OutputSegments
	{
		get => outputSegments;
		set => outputSegments = value;
	}

	protected IScopedLogger Logger
	{
		get => logger;
		private set => logger = value;
	}

	protected ResultCell<Task> LastSendTask
	{
		get => lastSendTask;
		private set => lastSendTask = value;
	}

	protected bool IsHandshaking
	{
		get => isHandshaking;
		set => isHandshaking = value;
	}

	protected long SequenceNumber
	{
		get => sequenceNumber;
		set => sequenceNumber = value;
	}

	protected IEnumerable<IDataRequest> PendingRecords
	{
		get => pendingRecords;
		set => pendingRecords = value;
	}

	protected ConnectionTimeouts Options
		=> options;

	public abstract Task<int> ReleaseAsync();

	protected abstract Task<int> SendRecordAsync(HandshakeMessage4 message, CompletionSource<int> completion, ChannelOption option);

	protected abstract Task<int> WriteRecordAsync(ByteSegment<byte> data, ChannelOption option, CancellationToken cancellationToken, TimeSpan timeout);

	protected abstract Task<int> ExchangeRecordAsync(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys, bool flush);

	protected abstract Task<int> ReceiveAsync(Tls13Result<SendOperation> result, IContext context);

	protected abstract Task<Task> RunLoopAsync();

	protected abstract HandshakeSession CreateSendRecord(ByteSegment<byte> data, Optional<TrafficKeyStateBase> keys, CompletionSource<int> completion, CancellationToken cancellationToken, TimeSpan timeout, bool hasPayload);

	protected abstract SendOperation CreateReceiveRecord(ProtocolMessage message, Optional<TrafficKeyStateBase> keys, CompletionSource<int> completion, CancellationToken cancellationToken);

	protected abstract Task<int> SendAsync(Tls13Result<HandshakeSession> result, IContext context);

	/// <summary>
	/// A zero-length buffer returns zero at once without creating a record. Otherwise the segment
	/// goes to WriteRecordAsync with the read timeout and no cancellation.
	/// </summary>
	public virtual Task<int> ReadAsync(ArraySegment<byte> buffer)
	{
		if (buffer.Count == 0)
			return CompletedTasks.Zero;

		return WriteRecordAsync((ByteSegment<byte>)buffer, ChannelOption.Normal, CancellationToken.None, options.ReadTimeout);
	}

	/// <summary>
	/// Wraps the bytes as application data with no read or write keys and no flush.
	/// </summary>
	public virtual Task<int> WriteAsync(ArraySegment<byte> buffer)
		=> WriteAsync(new ProtocolMessage(buffer, ContentType.ApplicationData), Optional<TrafficKeyStateBase>.None, Optional<TrafficKeyStateBase>.None, false);

	/// <summary>
	/// Only the first caller passes TryBeginShutdown; later callers just await the same
	/// ShutdownTask.
	/// </summary>
	public virtual async Task FlushAsync()
	{
		if (!flowState.TryBeginShutdown())
		{
			await flowState.ShutdownTask.ConfigureAwait(false);
			return;
		}

		try
		{
			try
			{
				Logger.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - awaiting last send task.");

				// A failed last send is only logged, so close_notify is still attempted.
				try
				{
					await LastSendTask.Value.ConfigureAwait(false);
				}
				catch (Exception e)
				{
					Logger.Write(LogLevel.Verbose, "TLS", e.ToString());
				}

				var completion = new CompletionSource<int>();
				// The close_notify step runs through ExecuteAsync with its own completion, so it
				// is submitted via SendRecordAsync like any other action.
				await ExecuteAsync(() => RunReceiveLoopAsync(completion), completion, ChannelOption.Normal).ConfigureAwait(false);

				await flowState.ShutdownTask.WaitAsync(options.PollTimeout).ConfigureAwait(false);
			}
			catch (Exception exc)
			{
				LogWriter.WriteFormat(Logger, LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Exception while shutdown: {0}", exc);
			}
		}
		finally
		{
			// Runs even if shutdown failed or timed out: the state is marked closed and anything
			// tied to the shutdown token is cancelled.
			flowState.SignalClosed();
			ShutdownCancellationSource.Cancel();
		}
	}

	public virtual Task<int> SendEmptyAsync(ChannelOption option)
	{
		return SendEmptyAsync(option, options.ReadTimeout);
	}

	/// <summary>
	/// An empty destination makes ReceiveRecord either report buffered data or start a read that
	/// leaves the data buffered.
	/// </summary>
	public Task<int> SendEmptyAsync(ChannelOption option, TimeSpan timeout)
	{
		return WriteRecordAsync(ByteSegment<byte>.Empty, option, CancellationToken.None, timeout);
	}

	// A read with no destination: the received data stays buffered in the channel.
	Task<int> ChannelReceiver.ReadAsync(ChannelOption option) => SendEmptyAsync(option);

	Task<int> ChannelReceiver.ReadAsync(ChannelOption option, TimeSpan timeout) => SendEmptyAsync(option, timeout);

	Task<int> IReadableFlow.ReceiveAsync() => ReleaseAsync();

	/// <summary>
	/// Completes a read request. A Terminated request gets -1. For application data, an empty
	/// payload restarts the read on encrypted channels (-2 otherwise). A non-empty payload is
	/// copied into the request's segment, or queued when the request has no destination.
	/// </summary>
	public async Task SendAsync(IHandshakeState receivedMessage)
	{
		OnBeforeSend();

		if (receivedMessage == null)
			throw new ArgumentNullException(nameof(receivedMessage));

		if (receivedMessage.Request.Kind == HandshakeRoles.Terminated)
		{
			receivedMessage.Request.SetResult(-1);
			return;
		}

		HandshakeSession session = receivedMessage.Session;
		// Remembered for the next CreateSendRecord call made by ReceiveRecord.
		hasPayload = session.HasPayload;

		Exception exc = null;
		try
		{
			flowState.HasSent = true;

			ByteSegment<byte> payload = receivedMessage.LastPayload;
			int result = 0;

			if (receivedMessage.LastRecordType == ContentType.ApplicationPayload)
			{
				if (payload.IsEmpty)
				{
					Logger.Write(LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Received empty application data.");

					if (IsEncrypted)
					{
						SendResult record = ReceiveRecord(session.Segment, OutputSegments, session.Completion, session.Token, session.Timeout);
						await SendAsync((Tls13Result<HandshakeSession>)record.Record, record.Result).ConfigureAwait(false);
					}
					else
					{
						session.SetResult(-2);
					}

					return;
				}

				// result is still 0 here, so the decision rests on the request: with no
				// destination segment, the whole payload is queued and the code becomes -255.
				if (ShouldBufferPayload(session, result, payload))
				{
					result = -255;
					EnqueueBuffer(payload);
				}
				else
				{
					// Returns the number of bytes copied. Bytes that do not fit stay in
					// currentPayload or the queue for the next read.
					result = CopyBufferedData(receivedMessage.Request.Segment, payload);
				}

				session.Start();
			}
			else
			{
				// Non-application records only answer requests without a destination: 1 if the
				// session has data, otherwise -1.
				result = session.HasData ? 1 : -1;

				// A request with a destination still wants application bytes, so on an encrypted
				// channel a new read record is issued and sent instead of completing now.
				if (HasContent(session))
				{
					if (IsEncrypted)
					{
						SendResult record = ReceiveRecord(session.Segment, OutputSegments, session.Completion, session.Token, session.Timeout);
						await SendAsync((Tls13Result<HandshakeSession>)record.Record, record.Result).ConfigureAwait(false);
					}
					else
					{
						session.SetResult(-2);
					}

					return;
				}
			}

			// The result is set before ResetAsync clears IsHandshaking.
			session.SetResult(result);
			await ResetAsync().ConfigureAwait(false);
		}
		catch (Exception exc2)
		{
			exc = exc2;
		}

		// Handled after the try block: the session fails first, then the channel is invalidated
		// and the session's completion gets the wrapped exception.
		if (exc != null)
		{
			session.SetException(exc);
			await HandleExceptionAsync(exc, session.Completion, null).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Completes the operation with the host's Length. Only a throw from SetResult reaches
	/// HandleExceptionAsync.
	/// </summary>
	public async Task SendAsync(IOperationHost sendMessage)
	{
		OnBeforeSend();

		if (sendMessage == null)
			throw new ArgumentNullException(nameof(sendMessage));

		SendOperation operation = sendMessage.Self;

		Exception exc = null;
		try
		{
			flowState.HasSent = true;
			operation.SetResult(sendMessage.Length);
		}
		catch (Exception exc2)
		{
			exc = exc2;
		}

		if (exc != null)
		{
			await HandleExceptionAsync(exc, operation.Completion, null).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Runs the action. A failure invalidates the whole channel and fails the action's Progress.
	/// </summary>
	public async Task SendAsync(ActionBase message)
	{
		OnBeforeSend();
		Exception exc = null;

		if (message == null)
			throw new ArgumentNullException(nameof(message));

		try
		{
			await message.RunAsync().ConfigureAwait(false);
		}
		catch (Exception exc2)
		{
			exc = exc2;
		}

		if (exc != null)
		{
			await HandleExceptionAsync(exc, message.Progress, message.GetContext()).ConfigureAwait(false);
			message.Progress.TrySetException(exc);
		}

		// Exceptions from OnCompleted are swallowed, so completion callbacks cannot fault this
		// call.
		try
		{
			message.OnCompleted();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Checks disposal before delegating to ExchangeRecordAsync, which both write overloads end in.
	/// </summary>
	public virtual Task<int> WriteAsync(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys, bool flush)
	{
		EnsureNotDisposed();
		return ExchangeRecordAsync(message, readKeys, writeKeys, flush);
	}

	public Task<int> WriteAsync(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys)
		=> WriteAsync(message, readKeys, writeKeys, false);

	/// <summary>
	/// The action creates a handshake read request with the next sequence number, converts it and
	/// registers it as active. result is assigned inside the action, so it stays null if the action
	/// never runs.
	/// </summary>
	public virtual async Task<IContext> ReceiveMessageAsync()
	{
		OnBeforeSend();
		IContext result = null;

		await ExecuteAsync(() =>
		{
			DataRequest request = CreateSendContext();
			result = recordConverter(request);
			AddPendingMessage(request);
			return CompletedTasks.Completed;
		}, ChannelOption.Normal).ConfigureAwait(false);

		return result;
	}

	/// <summary>
	/// Runs with ChannelOption.Closing. When keys are present and a request is active with a
	/// current send operation, that operation is cancelled; otherwise the old keys are disposed.
	/// The new keys are installed either way.
	/// </summary>
	public virtual Task CloseAsync(Optional<TrafficKeyStateBase> segments)
	{
		return ExecuteAsync(() =>
		{
			Optional<TrafficKeyStateBase> current = OutputSegments;
			if (current.HasValue)
			{
				if (activeRequests.Count != 0 && currentSendOperation != null)
					currentSendOperation.Cancel2();
				else
					OutputSegments.GetValue().GetSelf().Dispose();
			}

			OutputSegments = segments;
			return CompletedTasks.Completed;
		}, ChannelOption.Closing);
	}

	public virtual void OnReset()
	{ }

	/// <summary>
	/// Blocks the caller until DisposeAsync finishes.
	/// </summary>
	public void Dispose()
		=> DisposeAsync().AsTask().Wait();

	/// <summary>
	/// RunLoopAsync yields the loop task. The first wait bounds getting it, the second bounds the
	/// loop finishing, each by PollTimeout.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		Task loop = await RunLoopAsync().WaitAsync(options.PollTimeout).ConfigureAwait(false);
		await loop.WaitAsync(options.PollTimeout).ConfigureAwait(false);
	}

	#region Internal stuff

	/// <summary>
	/// Sends close_notify. If the flow is not open or the handshake is incomplete, both completions
	/// get -1 and nothing is sent. Otherwise an unkeyed close_notify record is registered and
	/// handed to ReceiveAsync as a failure result. An unencrypted channel does not wait for it and
	/// completes with -1 at once.
	/// </summary>
	protected virtual async Task RunReceiveLoopAsync(CompletionSource<int> completion)
	{
		CompletionSource<int> closeNotify = flowState.CloseNotifyCompletion;

		try
		{
			if (!flowState.IsOpen || !flowState.Handshake.IsComplete)
			{
				completion.TrySetResult(-1);
				closeNotify.TrySetResult(-1);
				return;
			}

			Tls13Result<SendOperation> alert = CreateAlertResult();
			SendOperation operation = CreateReceiveRecord(CloseNotifyMessage, Optional<TrafficKeyStateBase>.None, completion, CancellationToken.None);
			IContext context = recordConverter(operation);
			AddPendingMessage(operation);

			if (IsEncrypted)
			{
				await ReceiveAsync(alert, context).ConfigureAwait(false);
			}
			else
			{
				TaskExtensions.ObserveExceptions(ReceiveAsync(alert, context));
				completion.SetResult(-1);
			}
		}
		catch (Exception exc)
		{
			// Any failure here faults both the caller's completion and the shared close-notify
			// completion.
			completion.TrySetException(exc);
			closeNotify.TrySetException(exc);
		}
	}

	protected Tls13Result<SendOperation> CreateAlertResult()
		=> OutcomeExtensions.CastFailure<SendOperation>(new Tls13Error(CreateCloseNotifyAlert()));

	protected virtual Task ResetAsync()
	{
		IsHandshaking = false;
		return CompletedTasks.Completed;
	}

	/// <summary>
	/// The runner's own Progress serves as the completion, so the returned task follows the action.
	/// </summary>
	protected virtual Task<int> ExecuteAsync(Func<Task> action, ChannelOption option)
	{
		var runner = new TaskRunner(action);
		return SendRecordAsync(runner, runner.Progress, option);
	}

	protected virtual Task<int> ExecuteAsync(Func<Task> action, CompletionSource<int> completion, ChannelOption option)
		=> SendRecordAsync(new TaskRunner(action), completion, option);

	/// <summary>
	/// The completion is failed in finally, so it is set even if logging, wrapping or invalidation
	/// throws. If WrapAsTls13Exception throws, the original exception is used instead.
	/// </summary>
	protected Task HandleExceptionAsync(Exception exception, CompletionSource<int> completion, IContext context = null)
	{
		Exception wrapped = exception;
		try
		{
			LogWriter.WriteFormat(Logger, LogLevel.Verbose, "TLS", "TlsDataFlowChannel - An exception occurred: {0}", exception);
			wrapped = Rebex.Net.Tls13.Tls13Exception.WrapAsTls13Exception(exception);
			return InvalidateChannelAsync(exception, context);
		}
		finally
		{
			if (completion != null)
				completion.TrySetException(wrapped);
		}
	}

	/// <summary>
	/// Releases the partly consumed segment and drains the queue, releasing each buffer in order.
	/// </summary>
	protected void DisposeBuffers()
	{
		BufferReleaseExtensions.Release(currentPayloadBuffer);
		while (pendingBuffers.Count > 0)
			BufferReleaseExtensions.Release(pendingBuffers.Dequeue());
	}

	/// <summary>
	/// Errors while invalidating are only logged. The failure is still recorded and the state is
	/// signalled closed. A null context is replaced by NullConnection.Empty before the handler is
	/// called.
	/// </summary>
	protected Task InvalidateChannelAsync(Exception exception, IContext context)
	{
		try
		{
			flowState.Invalidate();
			CancelPendingMessages();
		}
		catch (Exception exc)
		{
			LogWriter.WriteFormat(Logger, LogLevel.Verbose, "TLS", "TlsDataFlowChannel - Exception while invalidating channel: {0}", exc);
		}
		finally
		{
			flowState.Failure = (Optional<Exception>)exception;
			flowState.SignalClosed();
		}

		IContext target = context;
		if (context == null)
			target = NullConnection.Empty;

		return ExceptionHandler((Tls13Error)exception, target);
	}

	/// <summary>
	/// Cancels the channel-wide receive source shared by requests from CreateSendContext. ToArray
	/// snapshots the list, because Concat is lazy and the list is cleared right after.
	/// </summary>
	protected virtual void CancelPendingMessages()
	{
		ReceiveCancellationSource.Cancel();

		if (activeRequests.Count > 0)
			pendingRecords = pendingRecords.Concat(activeRequests.ToArray());
		activeRequests.Clear();
	}

	/// <summary>
	/// Computes the number of buffered bytes that have not been consumed yet.
	/// </summary>
	protected int GetBufferedByteCount()
	{
		// Example: queued segments of 4 and 16 bytes plus 3 unread bytes in currentPayload give
		// 23.
		return pendingBuffers.Sum(buffer => buffer.Count) + currentPayload.Count;
	}

	protected virtual void AddPendingMessage(DataRequest request)
		=> activeRequests.Add(request);

	protected virtual void RemovePendingMessage(DataRequest request)
		=> activeRequests.Remove(request);

	/// <summary>
	/// The handshake read: a request that is also its own handshake state (HandshakeDataRequest).
	/// </summary>
	protected virtual DataRequest CreateSendContext()
		=> new HandshakeDataRequest(default(ByteSegment<byte>), ChannelId, NextSequenceNumber(), ReceiveCancellationSource);

	/// <summary>
	/// Generates the next sequence number.
	/// </summary>
	protected virtual long NextSequenceNumber()
		=> ++sequenceNumber;

	protected virtual void EnqueueBuffer(ByteSegment<byte> buffer)
		=> pendingBuffers.Enqueue(buffer);

	/// <summary>
	/// True while any payload byte is unread, in currentPayload or queued.
	/// </summary>
	protected bool HasBufferedData()
	{
		return !currentPayload.IsEmpty || pendingBuffers.Count > 0;
	}

	/// <summary>
	/// Only exceptions thrown synchronously by Accept are wrapped here. A fault inside the returned
	/// task passes through unchanged.
	/// </summary>
	protected virtual Task ExecuteStepAsync(HandshakeMessage4 step, IContext context)
	{
		try
		{
			return step.Accept(this);
		}
		catch (Exception exc)
		{
			throw Rebex.Net.Tls13.Tls13Exception.CreateGeneralTls13Exception(exc);
		}
	}

	/// <summary>
	/// A new source becomes currentPayload only when nothing is buffered; otherwise it is queued
	/// behind older data, so bytes leave in arrival order. Example: 10-byte destination, empty
	/// buffers, 16-byte source: 10 bytes are copied, copied equals capacity, and 6 bytes stay for
	/// the next read.
	/// </summary>
	protected virtual int CopyBufferedData(ByteSegment<byte> destination, ByteSegment<byte> source)
	{
		ByteSegment<byte> chunk = default;
		int copied = 0;
		bool hasData = HasBufferedData();

		if (!source.IsEmpty)
		{
			if (!hasData)
			{
				currentPayloadBuffer = currentPayload = source;
				hasData = true;
			}
			else
			{
				EnqueueBuffer(source);
			}
		}

		int capacity = destination.Length;

		while (hasData)
		{
			if (currentPayload.IsEmpty)
				currentPayloadBuffer = currentPayload = pendingBuffers.Dequeue();

			int count = Math.Min(destination.Count, currentPayload.Count);

			chunk = currentPayload.Slice(0, count);
			chunk.CopyTo(destination);
			copied += count;

			currentPayload = currentPayload.Skip(count);
			if (currentPayload.IsEmpty)
			{
				// The backing segment is released only after every byte of it has been copied.
				BufferReleaseExtensions.Release(currentPayloadBuffer);
				currentPayloadBuffer = ByteSegment<byte>.Empty;
			}

			// capacity is destination.Length, taken before the loop. With a 10-byte destination
			// and a 4-byte chunk followed by a 16-byte chunk, the loop copies 4 and then the 6
			// still free before this check.
			if (capacity == copied)
				return copied;

			// Advances the destination past the bytes just written before checking for more
			// buffered data.
			destination = destination.Skip(count);
			hasData = HasBufferedData();
		}

		return copied;
	}

	/// <summary>
	/// When the token cannot be cancelled, the channel source itself is used as the linked source
	/// and no new source is created.
	/// </summary>
	protected static CancellationPair CreateCancellationPair(CancellationToken token, CancellationTokenSource source)
	{
		CancellationTokenSource linked = source;
		if (token.CanBeCanceled)
			linked = CancellationTokenSource.CreateLinkedTokenSource(token, source.Token);
		return new CancellationPair(source, linked);
	}

	/// <summary>
	/// Because of the Conditional attribute, calls to this method are removed outside DEBUG builds.
	/// </summary>
	[Conditional("DEBUG")]
	protected void CheckDisposed()
		=> flowState.AssertNotDisposed<TlsDataFlowChannelBase>(DisposedMessage);

	protected void EnsureNotDisposed()
		=> flowState.ThrowIfDisposed(ExceptionWrapper);

	/// <summary>
	/// Buffered bytes stay readable after the read side closes. The read-closed check only applies
	/// when nothing is buffered.
	/// </summary>
	protected void EnsureNoBufferedData()
	{
		if (HasBufferedData())
			return;

		flowState.ThrowIfReadClosed(ExceptionWrapper);
	}

	protected virtual void OnBeforeSend()
	{ }

	/// <summary>
	/// Skips requests that have already completed. Errors go to ProcessExceptionAsync; otherwise
	/// the step runs and the context is closed, then the request leaves the active list. Failures
	/// invalidate the channel. Per-request cancellation sources are disposed at the end, but the
	/// two channel-wide ones are kept.
	/// </summary>
	protected async Task ProcessHandshakeAsync(Tls13Result<HandshakeMessage4> result, IContext context)
	{
		DataRequest request = context.Request as DataRequest;
		Exception exc = null;

		try
		{
			try
			{
				if (!context.IsNull && request.IsCompleted)
					return;

				if (result.HasError)
				{
					await ProcessExceptionAsync(result.Error, request, context).ConfigureAwait(false);
				}
				else
				{
					await ExecuteStepAsync(result.Value, context).ConfigureAwait(false);
					context.Close();
				}

				RemovePendingMessage(request);
			}
			catch (Exception exc2)
			{
				exc = exc2;
			}
		}
		finally
		{
			if (currentSendOperation != null && currentSendOperation.Id == request.Id)
				currentSendOperation = null;
		}

		try
		{
			if (exc != null)
			{
				await HandleExceptionAsync(exc, request.Completion, null).ConfigureAwait(false);
				request.SetException(exc);
			}
		}
		finally
		{
			if (request.DataFlowSource != ReceiveCancellationSource && request.DataFlowSource != ShutdownCancellationSource)
				request.DataFlowSource.Dispose();
		}
	}

	/// <summary>
	/// Checks run in order. Close-notify on a Default2 request gives -1. A downgrade fails the
	/// handshake and gives -3. A closed channel gives 0. Uncancelled failures and close-notify get
	/// extra handling only for ReadLimitReached requests. Any other error invalidates the channel.
	/// Branches that do not return end in SetException.
	/// </summary>
	protected virtual async Task ProcessExceptionAsync(Tls13Error error, DataRequest request, IContext context)
	{
		Exception failure = null;

		try
		{
			LogWriter.WriteFormat(Logger, LogLevel.Verbose, "TLS", "TlsDataFlowChannel - An exception occurred: {0}", error);

			Exception pendingError = TaskExceptionExtensions.PrepareExceptionForDataRequest(error, request);
			bool isCloseNotify = TaskExceptionExtensions.IsCloseNotifyFailure(error);

			if (IsDefaultRequest(request, isCloseNotify))
			{
				flowState.SetPendingRequest(null);
				request.SetResult(-1);
				return;
			}

			if (TaskExceptionExtensions.IsDowngradeRequiredFailure(error))
			{
				flowState.Failure = error.InnerException;
				flowState.Handshake.Fail();
				((Tls13DowngradeRequiredException)pendingError).PendingTask = (Task)LastSendTask;
				request.SetResult(-3);
				return;
			}

			if (TaskExceptionExtensions.IsChannelClosedFailure(error))
			{
				request.SetResult(0);
				return;
			}

			if (TaskExceptionExtensions.IsFailureNotCanceled(error, request) | isCloseNotify)
			{
				if (request.Kind == HandshakeRoles.ReadLimitReached)
				{
					if (isCloseNotify)
					{
						flowState.MarkCloseNotifySent();

						var completion = new CompletionSource<int>();
						// TryBeginShutdown lets only one path send close_notify. If shutdown has
						// already begun, the reply is skipped.
						if (flowState.TryBeginShutdown())
						{
							await RunReceiveLoopAsync(completion).ConfigureAwait(false);
						}

						request.SetResult(0);
					}
					else
					{
						await ResetAsync().ConfigureAwait(false);
					}
				}
			}
			else
			{
				await HandleExceptionAsync(pendingError, request.Completion, context).ConfigureAwait(false);
			}

			request.SetException(pendingError);
		}
		catch (Exception exc)
		{
			failure = exc;
		}

		if (failure != null)
		{
			await HandleExceptionAsync(failure, request.Completion, null).ConfigureAwait(false);
			request.SetException(failure);
		}
	}

	/// <summary>
	/// Either answers from buffered data or creates a new read record. A non-empty destination with
	/// data buffered is filled immediately (Code = bytes copied, no record). An empty destination
	/// with data buffered gets -255. Otherwise a record is built, registered and IsHandshaking is
	/// set, with Code -1.
	/// </summary>
	protected virtual SendResult ReceiveRecord(ByteSegment<byte> data, Optional<TrafficKeyStateBase> keys, CompletionSource<int> completion, CancellationToken cancellationToken, TimeSpan timeout)
	{
		EnsureNoBufferedData();

		if (!data.IsEmpty && HasBufferedData())
		{
			int copied = CopyBufferedData(data, ByteSegment<byte>.Empty);

			completion?.TrySetResult(copied);

			return new SendResult()
			{
				Record = null,
				Code = copied
			};
		}

		// Outside shutdown, an empty read on a closed read side throws here.
		if (data.IsEmpty && !flowState.IsShuttingDown)
			flowState.ThrowIfReadClosed(ExceptionWrapper);

		if (data.IsEmpty && HasBufferedData())
		{
			completion?.TrySetResult(-255);
			return new SendResult()
			{
				Record = null,
				Code = -255
			};
		}

		HandshakeSession record = CreateSendRecord(data, keys, completion, cancellationToken, timeout, hasPayload);
		IContext result = recordConverter(record);
		AddPendingMessage(record);
		IsHandshaking = true;

		return new SendResult()
		{
			Record = record,
			Code = -1,
			Result = result
		};
	}

	/// <summary>
	/// Validates the message, builds and registers the send operation, and makes it
	/// currentSendOperation so CloseAsync and ProcessHandshakeAsync can find it.
	/// </summary>
	protected virtual ReceiveResult SendRecord(ProtocolMessage sendDataInfo, Optional<TrafficKeyStateBase> keys, CompletionSource<int> completion, CancellationToken cancellationToken)
	{
		EnsureNotDisposed();
		if (sendDataInfo == null)
			throw new ArgumentNullException(nameof(sendDataInfo));

		ByteSegment<byte> data = sendDataInfo.Data;
		if (data.IsEmpty)
		{
			if (sendDataInfo.Type == ContentType.HandshakeMessage || sendDataInfo.Type == ContentType.AlertMessage)
				throw new Rebex.Net.Tls13.Tls13Exception(EmptyHandshakeDataError);
		}

		SendOperation operation = CreateReceiveRecord(sendDataInfo, keys, completion, cancellationToken);
		currentSendOperation = operation;
		OutcomeExtensions.CastValue<SendOperation>(operation);
		IContext result = recordConverter(operation);
		AddPendingMessage(operation);

		return new ReceiveResult()
		{
			Record = operation,
			Result = result
		};
	}

	/// <summary>
	/// Runs CancelPendingMessages as an action submitted through SendRecordAsync rather than
	/// calling it directly.
	/// </summary>
	protected async Task ResetChannelAsync()
	{
		await ExecuteAsync(CancelPendingAsync, ChannelOption.Normal).ConfigureAwait(false);
	}

	#endregion Internal stuff

	#region Private stuff

	/// <summary>
	/// Only a close-notify failure on a Default2 request counts as default.
	/// </summary>
	private static bool IsDefaultRequest(IDataRequest request, bool isCloseNotify)
	{
		if (isCloseNotify)
			return request.Kind == HandshakeRoles.Default2;

		return false;
	}

	/// <summary>
	/// Buffers only for requests without a destination and a zero count. For an empty payload the
	/// answer depends on whether data is already buffered.
	/// </summary>
	private bool ShouldBufferPayload(IDataRequest request, int count, ByteSegment<byte> payload)
	{
		if (!request.IsEmpty || count != 0)
			return false;

		if (payload.IsEmpty)
			return HasBufferedData();

		return true;
	}

	/// <summary>
	/// The pooled writer is disposed in finally, even if serializing the alert throws.
	/// </summary>
	private static ProtocolMessage CreateCloseNotifyMessage()
	{
		var serializer = new IAlertSerializer();
		PacketWriter writer = BufferPool2.SharedPool.Rent();
		try
		{
			Alert alert = CreateCloseNotifyAlert();
			serializer.Write(alert, writer);
			return new ProtocolMessage((ByteSegment<byte>)writer.GetWrittenSegment(), ContentType.Alert, OptionalFactory.Some<object>(alert));
		}
		finally
		{
			if (writer != null)
				((IDisposable)writer).Dispose();
		}
	}

	private static bool HasContent(IDataRequest request)
		=> !request.IsEmpty;

	/// <summary>
	/// close_notify is sent at warning level.
	/// </summary>
	private static Alert CreateCloseNotifyAlert()
		=> new Alert(AlertLevel2.Warning, AlertDescription.CloseNotify);

	private Task CancelPendingAsync()
	{
		CancelPendingMessages();
		return CompletedTasks.Completed;
	}

	#endregion Private stuff

	/// <summary>
	/// DataFlowSource must be non-null. LinkedSource may be the same instance when no external
	/// token can cancel.
	/// </summary>
	protected struct CancellationPair
	{
		public CancellationPair(CancellationTokenSource dataFlowCts, CancellationTokenSource linkedCts)
		{
			this = default(CancellationPair);
			if (dataFlowCts == null)
				throw new ArgumentNullException(nameof(dataFlowCts));
			LinkedSource = linkedCts;
			DataFlowSource = dataFlowCts;
		}

		public CancellationTokenSource DataFlowSource { readonly get; private set; }

		public CancellationTokenSource LinkedSource { readonly get; private set; }
	}

	/// <summary>
	/// Record is null when ReceiveRecord answered from buffered data; Code then holds the byte
	/// count or -255.
	/// </summary>
	protected struct SendResult
	{
		public HandshakeSession Record;
		public int Code;
		public IContext Result;
	}

	/// <summary>
	/// Pairs the registered send operation with the context produced for it by RecordConverter.
	/// </summary>
	protected struct ReceiveResult
	{
		public SendOperation Record;
		public IContext Result;
	}
}
