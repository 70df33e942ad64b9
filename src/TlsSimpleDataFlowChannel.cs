/*
 * Runs a TLS 1.3 data channel that routes handshake, send and receive records through callbacks
 * supplied by Configure, which must run before any record is handled because every callback field
 * is null until then. Outgoing buffers go through WriteRecordAsync, which builds a record and
 * hands it to SendAsync and the send callback; ExchangeRecordAsync builds a protocol record and
 * hands it to ReceiveAsync and the receive callback. Every callback result is fed back through
 * ProcessHandshakeAsync while actorLock is held, so that lock guards the shared channel state,
 * while receiveLock and sendLock each serialize one path from start to end. RunLoopAsync shuts the
 * channel down once, in a fixed order, and disposes the locks last.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;

internal class TlsSimpleDataFlowChannel : TlsDataFlowChannelBase
{
    public const string ChannelName2 = "TlsSimpleDataFlowChannel 1.3";

    /// <summary>
    /// Kept in a static field so one delegate instance is reused on every call; it maps a processed
    /// ResourceHolder to its Context message.
    /// </summary>
    private static readonly Callback<ResourceHolder, HandshakeMessage4> selectMessage =
        holder => holder.Context;

    /// <summary>
    /// Held around every touch of shared state such as OutputSegments and the records built by
    /// ReceiveRecord and SendRecord, and around each ProcessHandshakeAsync call.
    /// </summary>
    private readonly AsyncLock actorLock;
    /// <summary>
    /// Serializes ProcessHandshakeMessage and WriteRecordAsync against each other; each takes
    /// actorLock only inside it, never the other way round.
    /// </summary>
    private readonly AsyncLock receiveLock;
    /// <summary>
    /// Serializes ExchangeRecordAsync calls.
    /// </summary>
    private readonly AsyncLock sendLock;
    private ControllerBase handshakeController;
    /// <summary>
    /// One instance, re-initialized by each CreateSendRecord call, so a later call overwrites the
    /// state of the earlier record.
    /// </summary>
    private readonly HandshakeSession session;
    /// <summary>
    /// Like session, one instance that CreateReceiveRecord re-initializes and returns each time.
    /// </summary>
    private readonly SendOperation sendOperation;
    private Func<Tls13Result<SendOperation>, IContext, Task<Tls13Result<HandshakeMessage4>>> receiveFunc;
    private Func<Tls13Result<HandshakeSession>, IContext, Task<Tls13Result<HandshakeMessage4>>> sendFunc;
    private Func<Tls13Result<HandshakeMessage3>, IContext, Task<Tls13Result<ResourceHolder>>> processHandshakeMessageFunc;

    public TlsSimpleDataFlowChannel(ChannelBroker broker) : base(broker)
    {
        actorLock = new AsyncLock();
        receiveLock = new AsyncLock();
        sendLock = new AsyncLock();
        session = HandshakeSession.Create();
        sendOperation = SendOperation.Create();
    }

    public override string ChannelName => ChannelName2;

    protected override bool IsEncrypted => false;

    public override async Task<int> ReleaseAsync()
    {
        using (await actorLock.LockAsync().ConfigureAwait(false))
        {
            return GetBufferedByteCount();
        }
    }

    /// <summary>
    /// Copies the handlers into the fields, then resets the flow state before marking it ready, so
    /// earlier state is cleared before the channel reports itself usable.
    /// </summary>
    public void Configure(HandlerSet handlers)
    {
        handshakeController = handlers.HandshakeController;
        sendFunc = handlers.SendFunc;
        receiveFunc = handlers.ReceiveFunc;
        processHandshakeMessageFunc = handlers.ProcessHandshakeMessageFunc;
        FlowState.Reset();
        FlowState.SetReady();
    }

    /// <summary>
    /// Runs the process callback under receiveLock, maps its ResourceHolder to the Context message,
    /// and feeds that to ProcessHandshakeAsync under actorLock. A result with no value returns -1.
    /// Otherwise, once receiveLock is released, a request result of -2 triggers an empty send
    /// before the request result is returned.
    /// </summary>
    public async Task<int> ProcessHandshakeMessage(Tls13Result<HandshakeMessage3> message, IContext context)
    {
        DataRequest request = context.Request as DataRequest;
        using (await receiveLock.LockAsync().ConfigureAwait(false))
        {
            Tls13Result<ResourceHolder> processed =
                await processHandshakeMessageFunc(message, context).ConfigureAwait(false);
            Tls13Result<HandshakeMessage4> result = OutcomeExtensions.Map(processed, selectMessage);
            using (await actorLock.LockAsync().ConfigureAwait(false))
            {
                await ProcessHandshakeAsync(result, context).ConfigureAwait(false);
            }

            if (!result.HasValue)
                return -1;
        }

        if (request.Result == -2)
            await SendEmptyAsync(ChannelOption.None).ConfigureAwait(false);

        return request.Result.Value;
    }

    public override string ToString() =>
        StringFormatter.Format("Name: {0} - ConnectionId: {1} - RequestId {2}", ChannelName2, ChannelId,
            SequenceNumber);

    /// <summary>
    /// The actor lock stays held until the completion source finishes, so no other actor-locked
    /// step interleaves with this record.
    /// </summary>
    protected override async Task<int> SendRecordAsync(HandshakeMessage4 message, CompletionSource<int> completion,
        ChannelOption option)
    {
        using (await actorLock.LockAsync().ConfigureAwait(false))
        {
            await message.Accept(this).ConfigureAwait(false);
            return await completion.Task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each pass builds a record under actorLock from the buffer and the current OutputSegments.
    /// With no record, the code from ReceiveRecord is returned. Otherwise the record goes to
    /// SendAsync; any result other than -2 is returned, and -2 starts another pass with the same
    /// buffer.
    /// </summary>
    protected override async Task<int> WriteRecordAsync(ByteSegment<byte> buffer, ChannelOption option,
        CancellationToken token, TimeSpan timeout)
    {
        using (await receiveLock.LockAsync(token).ConfigureAwait(false))
        {
            while (true)
            {
                SendResult sendResult;
                using (await actorLock.LockAsync(token).ConfigureAwait(false))
                {
                    sendResult = ReceiveRecord(buffer, OutputSegments, null, token, timeout);
                }

                if (sendResult.Record == null)
                    return sendResult.Code;

                int result = await SendAsync(OutcomeExtensions.CastValue<HandshakeSession>(sendResult.Record),
                    sendResult.Result).ConfigureAwait(false);
                if (result != -2)
                    return result;
            }
        }
    }

    /// <summary>
    /// Only handshake and renegotiate requests whose state carries at least one record go to
    /// RunHandshakeAsync; the rest use the base step.
    /// </summary>
    protected override Task ExecuteStepAsync(HandshakeMessage4 message, IContext context)
    {
        try
        {
            if (context.Request.Kind == HandshakeRoles.Handshake || context.Request.Kind == HandshakeRoles.Renegotiate)
            {
                IHandshakeState state = (IHandshakeState)message;
                if (state.Records.Count > 0)
                    return RunHandshakeAsync(state, context);
            }

            return base.ExecuteStepAsync(message, context);
        }
        catch (Exception e)
        {
            throw Tls13Exception.CreateGeneralTls13Exception(e);
        }
    }

    /// <summary>
    /// A state with no records goes straight to SendAsync, and any other state runs the handshake
    /// first.
    /// </summary>
    protected Task DispatchHandshake(IHandshakeState state, IContext context)
    {
        if (state.Records.Count <= 0)
            return SendAsync(state);
        return RunHandshakeAsync(state, context);
    }

    protected override async Task ProcessExceptionAsync(Tls13Error error, DataRequest request, IContext context)
    {
        // The base handling runs first; only then is the controller told of the failure.
        await base.ProcessExceptionAsync(error, request, context).ConfigureAwait(false);
        await handshakeController.ProcessHandshakeMessageAsync(OutcomeExtensions.CastFailure<IHandshakeState>(error), context)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The record is built under actorLock from the given buffers, or from OutputSegments when none
    /// are given.
    /// </summary>
    protected override async Task<int> ExchangeRecordAsync(ProtocolMessage header,
        Optional<TrafficKeyStateBase> buffers, Optional<TrafficKeyStateBase> trailingBuffers, bool flush)
    {
        using (await sendLock.LockAsync().ConfigureAwait(false))
        {
            try
            {
                ReceiveResult receiveResult;
                using (await actorLock.LockAsync().ConfigureAwait(false))
                {
                    Optional<TrafficKeyStateBase> segments = buffers.Or(OutputSegments);
                    receiveResult = SendRecord(header, segments, null, CancellationToken.None);
                }

                Task<int> task = ReceiveAsync((Tls13Result<SendOperation>)receiveResult.Record, receiveResult.Result);
                // The task is stored before it is awaited, so it can be observed while the
                // exchange is still running.
                LastSendTask.Set(task);
                int result = await task.ConfigureAwait(false);

                using (await actorLock.LockAsync().ConfigureAwait(false))
                {
                    // OutputSegments changes only when trailingBuffers has a value; otherwise it
                    // keeps its current value.
                    OutputSegments = trailingBuffers.Or(OutputSegments);
                }

                return result;
            }
            finally
            {
                // Runs in finally, so a requested flush is marked complete even when the exchange
                // throws.
                if (flush)
                    FlowState.CompleteFlush();
            }
        }
    }

    /// <summary>
    /// The session is read before the callback runs. Its Result, not the callback's, is returned
    /// after ProcessHandshakeAsync has handled the callback output.
    /// </summary>
    protected override async Task<int> SendAsync(Tls13Result<HandshakeSession> request, IContext context)
    {
        HandshakeSession current = request.Value;
        Tls13Result<HandshakeMessage4> result = await sendFunc(request, context).ConfigureAwait(false);
        using (await actorLock.LockAsync().ConfigureAwait(false))
        {
            await ProcessHandshakeAsync(result, context).ConfigureAwait(false);
        }

        return current.Result.Value;
    }

    protected override async Task<int> ReceiveAsync(Tls13Result<SendOperation> request, IContext context)
    {
        Tls13Result<HandshakeMessage4> result = await receiveFunc(request, context).ConfigureAwait(false);
        using (await actorLock.LockAsync().ConfigureAwait(false))
        {
            await ProcessHandshakeAsync(result, context).ConfigureAwait(false);
        }

        // The callback output is processed even for a request without a value; only afterwards
        // does such a request return -1.
        if (!request.HasValue)
            return -1;
        return request.Value.Result.Value;
    }

    protected override HandshakeSession CreateSendRecord(ByteSegment<byte> buffer,
        Optional<TrafficKeyStateBase> segments, CompletionSource<int> completion, CancellationToken token,
        TimeSpan timeout, bool flag)
    {
        // Each record takes a fresh sequence number, and its token is linked with
        // ReceiveCancellationSource.
        long sequence = NextSequenceNumber();
        CancellationPair pair = CreateCancellationPair(token, ReceiveCancellationSource);
        // The timeout is cast to whole milliseconds, so 1.5 seconds becomes 1500 and an infinite
        // TimeSpan becomes -1.
        session.Initialize(buffer, ChannelId, sequence, segments, completion, pair.LinkedSource.Token,
            pair.DataFlowSource, (int)timeout.TotalMilliseconds, flag, null);
        return session;
    }

    protected override SendOperation CreateReceiveRecord(ProtocolMessage message,
        Optional<TrafficKeyStateBase> segments, CompletionSource<int> completion, CancellationToken token)
    {
        long sequence = NextSequenceNumber();
        // Receive records are linked with ShutdownCancellationSource instead, and use the
        // configured read timeout rather than a per-call value.
        CancellationPair pair = CreateCancellationPair(token, ShutdownCancellationSource);
        sendOperation.Initialize(message, ChannelId, sequence, segments, completion, pair.LinkedSource.Token,
            pair.DataFlowSource, Options.ReadTimeoutMilliseconds, null);
        return sendOperation;
    }

    protected override async Task<Task> RunLoopAsync()
    {
        // Its own gate: FlushAsync below takes the shutdown gate and would otherwise wait for
        // this very method.
        if (!FlowState.TryBeginDispose())
            return FlowState.ShutdownTask;

        try
        {
            Logger.LogAction(LogLevel.Debug, "TLS", nameof(TlsSimpleDataFlowChannel) + " - Shutting down.");
            try
            {
                // Flushing runs before communication stops; its failure is only logged, so
                // shutdown always continues.
                await FlushAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogAction(LogLevel.Debug, "TLS", e.ToString());
            }

            Logger.LogAction(LogLevel.Debug, "TLS",
                nameof(TlsSimpleDataFlowChannel) + " - Stopping communication.");
            FlowState.StopCommunication();

            Logger.LogAction(LogLevel.Debug, "TLS", nameof(TlsSimpleDataFlowChannel) + " - Scheduling cancel.");
            try
            {
                // A reset failure is also only logged, so buffers and requests are still released.
                await ResetChannelAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogAction(LogLevel.Debug, "TLS", e.ToString());
            }

            Logger.LogAction(LogLevel.Debug, "TLS", nameof(TlsSimpleDataFlowChannel) + " - Releasing buffers.");
            DisposeBuffers();

            Logger.LogAction(LogLevel.Debug, "TLS", nameof(TlsSimpleDataFlowChannel) + " - Destroying schedule.");
            if (OutputSegments.HasValue)
            {
                TrafficKeyStateBase keyState = OutputSegments.GetValue();
                keyState.GetSelf();
                keyState.Dispose();
            }

            Logger.LogAction(LogLevel.Debug, "TLS",
                nameof(TlsSimpleDataFlowChannel) + " - Canceling remaining requests.");
            // Each pending request is canceled in its own try, so one failing cancel does not
            // leave the rest pending.
            foreach (IDataRequest pending in PendingRecords)
            {
                try
                {
                    pending.Cancel();
                }
                catch (Exception e)
                {
                    Logger.LogAction(LogLevel.Debug, "TLS", e.ToString());
                }
            }

            Logger.LogAction(LogLevel.Debug, "TLS",
                nameof(TlsSimpleDataFlowChannel) + " - disposing Receive async lock.");
            // The locks are disposed after all the channel work above has finished.
            receiveLock.Dispose();
            Logger.LogAction(LogLevel.Debug, "TLS",
                nameof(TlsSimpleDataFlowChannel) + " - disposing Send async lock.");
            sendLock.Dispose();
            Logger.LogAction(LogLevel.Debug, "TLS",
                nameof(TlsSimpleDataFlowChannel) + " - disposing Actor async lock.");
            actorLock.Dispose();
        }
        finally
        {
            // Runs in finally, so anyone waiting on ShutdownTask is released even if a shutdown
            // step throws.
            if (!FlowState.ShutdownTask.IsCompleted)
                FlowState.CompleteShutdown();
        }

        return FlowState.ShutdownTask;
    }

    private async Task RunHandshakeAsync(IHandshakeState state, IContext context)
    {
        // The controller sees the state before the checks below, so they observe the handshake
        // task as it stands after this message.
        await handshakeController.ProcessHandshakeMessageAsync(OutcomeExtensions.CastValue<IHandshakeState>(state), context)
            .ConfigureAwait(false);
        // A handshake that ended with a version (not a failure) lets shutdown send a close-notify.
        if (handshakeController.HandshakeTask is Task<Tls13Result<TlsVersion>> handshake &&
            handshake.Status == TaskStatus.RanToCompletion && handshake.Result.HasValue)
            FlowState.Handshake.Complete();
        // A request still open after the handshake step goes on to SendAsync.
        if (!state.Request.IsCompleted)
            await SendAsync(state).ConfigureAwait(false);
    }

    /// <summary>
    /// Handlers used by the <see cref="TlsSimpleDataFlowChannel" />.
    /// </summary>
    public struct HandlerSet
    {
        /// <summary>
        /// Gets the callback to receive the message.
        /// </summary>
        /// <value>The callback to receive the message.</value>
        public Func<Tls13Result<SendOperation>, IContext, Task<Tls13Result<HandshakeMessage4>>> ReceiveFunc
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the callback to send the message.
        /// </summary>
        /// <value>The callback to send the message.</value>
        public Func<Tls13Result<HandshakeSession>, IContext, Task<Tls13Result<HandshakeMessage4>>> SendFunc
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the callback to process the handshake message. 
        /// </summary>
        /// <value>The callback to process the handshake message.</value>
        public Func<Tls13Result<HandshakeMessage3>, IContext, Task<Tls13Result<ResourceHolder>>>
            ProcessHandshakeMessageFunc { get; private set; }

        /// <summary>
        /// Gets underlying handshake controller.
        /// </summary>
        /// <value>Underlying handshake controller.</value>
        public ControllerBase HandshakeController { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HandlerSet"/> struct.
        /// </summary>
        /// <param name="handshakeController">Handshake controller.</param>
        /// <param name="sendFunc">Callback to send the message.</param>
        /// <param name="receiveFunc">Callback to receive the message.</param>
        /// <param name="processHandshakeMessageFunc">Callback to process the handshake message.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="handshakeController" />, <paramref name="sendFunc" />, <paramref name="receiveFunc" /> or <paramref name="processHandshakeMessageFunc" /> is <see langword="null" />.</exception>
        public HandlerSet(ControllerBase handshakeController,
            Func<Tls13Result<HandshakeSession>, IContext, Task<Tls13Result<HandshakeMessage4>>> sendFunc,
            Func<Tls13Result<SendOperation>, IContext, Task<Tls13Result<HandshakeMessage4>>> receiveFunc,
            Func<Tls13Result<HandshakeMessage3>, IContext, Task<Tls13Result<ResourceHolder>>>
                processHandshakeMessageFunc)
        {
            // Before C# 11 a struct constructor must assign the whole struct before it uses its
            // auto-property setters, and this line does that. The checks below run in their own
            // order, so receiveFunc is reported first when several arguments are null.
            this = default;
            if (receiveFunc is null) throw new ArgumentNullException(nameof(receiveFunc));
            if (sendFunc is null) throw new ArgumentNullException(nameof(sendFunc));
            if (processHandshakeMessageFunc is null)
                throw new ArgumentNullException(nameof(processHandshakeMessageFunc));
            if (handshakeController is null) throw new ArgumentNullException(nameof(handshakeController));
            ReceiveFunc = receiveFunc;
            SendFunc = sendFunc;
            ProcessHandshakeMessageFunc = processHandshakeMessageFunc;
            HandshakeController = handshakeController;
        }
    }
}
