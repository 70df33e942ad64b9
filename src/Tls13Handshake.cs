/*
 * Builds TLS 1.3 handshake channels by wiring record and message deserializers, reader pools, a
 * client or server state machine, filters and alert pipelines into one HandlerPipeline, which is
 * then handed to a data-flow channel. The session handler reads, decodes and merges records, then
 * dispatches each one by content type, and repeats until the pipeline's ResourceHolder is marked
 * active or an error appears. Handshake records are split into messages, and each message runs
 * through apply, extract, collect, emit and select steps. Alerts run through convert, process and
 * resolve steps. That single ResourceHolder carries the state these steps share between calls, and
 * DisposeAsync releases the serializer, both pools and the state factory.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net.Tls13;

internal class Tls13Handshake : EntryNodesFactory, IAsyncDisposable
{
	/// <summary>
	/// Supplies new Connection objects to the per-channel DelegatePool created in
	/// CreateHandshakeChannel.
	/// </summary>
	private static readonly Func<Connection> ConnectionFactory = Connection.CreateEmpty;

	/// <summary>
	/// Error callback that does nothing and returns a completed task; the ChannelBroker and every
	/// alert pipeline receive it, so errors reported through it are not acted on here.
	/// </summary>
	private static readonly Func<Tls13Error, IContext, Task> IgnoreErrorCallback = (error, context) => CompletedTasks.Completed;

	/// <summary>
	/// Built with a fresh StateFactory and exposed through Default, so every caller of Default
	/// shares this one instance and its pools.
	/// </summary>
	private static readonly EntryNodesFactory DefaultInstance = new Tls13Handshake(new StateFactory());

	private readonly IDeserializer2 alertDeserializer;
	private readonly IAlertSerializer alertSerializer;
	/// <summary>
	/// Used for client and server states and for the state machine, and disposed in
	/// DisposeCoreAsync, so this instance disposes the factory passed to the constructor.
	/// </summary>
	private readonly HandshakeContext3 stateFactory;
	private readonly IMessageDeserializer messageDeserializer;
	private readonly RecordDeserializer recordDeserializer;
	private readonly RecordSerializer recordSerializer;
	/// <summary>
	/// Set only after DisposeCoreAsync completes; if that throws, the flag stays false.
	/// </summary>
	private bool disposed;
	private readonly Reserved validator;
	/// <summary>
	/// Records and messages each get their own pool, and both pools are disposed with this
	/// instance.
	/// </summary>
	private readonly BigEndianReaderPool recordReaderPool;
	private readonly BigEndianReaderPool messageReaderPool;

	/// <summary>
	/// Only the state factory comes from the caller; every serializer, deserializer and pool is
	/// created here and shared by all channels this instance builds.
	/// </summary>
	public Tls13Handshake(HandshakeContext3 handshakeConnectionStateFactory)
	{
		if (handshakeConnectionStateFactory == null)
			throw new ArgumentNullException(nameof(handshakeConnectionStateFactory));

		recordSerializer = new RecordSerializer(new RandomSource());
		recordReaderPool = CreateReaderPool();
		recordDeserializer = new RecordDeserializer(recordReaderPool);
		stateFactory = handshakeConnectionStateFactory;
		messageReaderPool = CreateReaderPool();
		messageDeserializer = CreateMessageDeserializer(messageReaderPool);
		alertDeserializer = new IDeserializer2();
		alertSerializer = new IAlertSerializer();
		validator = new PermissiveValidator();
	}

	public static EntryNodesFactory Default => DefaultInstance;

	/// <summary>
	/// Each call builds its own broker, pipeline and ResourceHolder; only the serializers,
	/// deserializers, pools, state factory and validator from the constructor are shared between
	/// channels.
	/// </summary>
	public ChannelSession CreateHandshakeChannel(IChannel lowerLayerChannel, int protocolVersion, IScopedLogger log, Tls13Configuration channelSettings)
	{
		ThrowIfDisposed();

		if (lowerLayerChannel == null)
			throw new ArgumentNullException(nameof(lowerLayerChannel));
		if (log == null)
			throw new ArgumentNullException(nameof(log));
		if (channelSettings == null)
			throw new ArgumentNullException(nameof(channelSettings));

		// Created per call, so rented Connection objects are reused only by requests of this one
		// channel.
		var settingsPool = new DelegatePool<Connection>(5, ConnectionFactory);
		Connection defaultSettings = null;
		Connection alternateSettings = null;

		// Resolves settings for a data request: read-limit and write-limit requests each get one
		// lazily built Tls13Settings, and any other kind rents a pooled Connection.
		Func<IDataRequest, IContext> createSettingsFor = request =>
		{
			var kind = request.Kind;
			if (kind == HandshakeRoles.ReadLimitReached)
			{
				// The first request of this kind builds the settings; later requests of the same
				// kind get that same object, which still holds the first request.
				defaultSettings = defaultSettings ?? CreateSettings(protocolVersion, log, request);
				return defaultSettings;
			}

			if (kind == HandshakeRoles.WriteLimitReached)
			{
				alternateSettings = alternateSettings ?? CreateSettings(protocolVersion, log, request);
				return alternateSettings;
			}

			// The rented connection is initialized with the current request and the pool itself.
			var connection = settingsPool.Rent();
			connection.Initialize(protocolVersion, "TLS 1.3", request, false, log, 1, settingsPool);
			return connection;
		};

		// The endpoint role in the configuration picks between client and server state.
		var states = channelSettings.EndPointRole == EndPointRole.Client
			? stateFactory.CreateClientState(protocolVersion, channelSettings.ScopedServices, log)
			: stateFactory.CreateServerState(protocolVersion, channelSettings.ScopedServices, log);

		var receiveHandler = TlsReceiveSupport.CreateReceiver(lowerLayerChannel);
		var handshakeHandler = HandshakeMessageHandler.CreateHandler(lowerLayerChannel, log);
		var outgoingPipeline = TlsOutgoingPipeline.CreateOutgoingPipeline(recordSerializer, channelSettings, log);
		var packetReceiver = TlsPacketReceiver.CreatePacketReceiver(recordDeserializer, log);

		var dataFlowChannel = new TlsSimpleDataFlowChannel(new ChannelBroker(protocolVersion, () => CompletedTasks.Completed, createSettingsFor, IgnoreErrorCallback, channelSettings, log));
		var stateMachine = HandshakeStateMachine2.CreateStateMachine(states, stateFactory, validator);

		var filterSettings = HandshakeFilterSettings.ForRole(channelSettings.EndPointRole);
		var messageFilter = HandshakeFilters.CreateMessageFilter(filterSettings);
		var stateFilter = HandshakeFilters.CreateStateFilter(filterSettings);

		// Writes a PskSessionTicket into the caller's ScopedServices when no compressor is set, so
		// later channels built from the same configuration see it already present.
		if (channelSettings.ScopedServices.Compressor.IsNone)
			channelSettings.ScopedServices.Compressor = new PskSessionTicket();

		var channel = new DataflowHandshakeController(
			dataFlowChannel,
			dataFlowChannel.ProcessHandshakeMessage,
			channelSettings.EndPointRole,
			channelSettings.ScopedServices.Compressor.GetValueOrDefault(),
			true);

		var alertReceiver = TlsReceiver.CreateReceiver(alertDeserializer, log);
		var alertPipeline = AlertPipelines.CreateAlertPipeline<Alert>(dataFlowChannel, IgnoreErrorCallback, alertSerializer, log);
		var recordStep = HandshakeSteps.CreateRecordStep(false);
		var messageReader = HandshakeReader.CreateMessageReader(messageDeserializer, log);
		var sender = RecordSender.CreateSender(dataFlowChannel);
		var handshakeStep = HandshakeSteps.CreateHandshakeStep(false);
		var sharedStep = HandshakeSteps.GetSharedStep();
		// The lambda reads channel.HandshakeTask each time it is called instead of capturing the
		// task once.
		var recordValidator = TlsRecordValidator.CreateRecordValidator(() => channel.HandshakeTask);
		// Two separate alert pipelines of the same type are built: this one feeds the send
		// handler, and the next one goes into the HandlerPipeline.
		var sendAlertPipeline = AlertPipelines.CreateAlertPipeline<HandshakeMessage4>(dataFlowChannel, IgnoreErrorCallback, alertSerializer, log);
		var finishAlertPipeline = AlertPipelines.CreateAlertPipeline<HandshakeMessage4>(dataFlowChannel, IgnoreErrorCallback, alertSerializer, log);
		// The one holder that the session handler, record handler, ProcessRecordsAsync and
		// ProcessAlertAsync all read and modify; the returned ChannelSession also receives it.
		var owner = new ResourceHolder();

		var pipeline = new HandlerPipeline(log, receiveHandler, packetReceiver, recordValidator, messageReader, stateMachine, sender, finishAlertPipeline, alertReceiver, alertPipeline, handshakeStep, sharedStep, recordStep, messageFilter, stateFilter, owner);
		var sessionHandler = CreateSessionHandler(pipeline);
		var sendHandler = CreateSendHandler(log, outgoingPipeline, handshakeHandler, sendAlertPipeline);
		var recordHandler = CreateRecordHandler(pipeline);

		var handlers = new TlsSimpleDataFlowChannel.HandlerSet(channel, sessionHandler, sendHandler, recordHandler);
		// Handlers are attached before the session is returned, so the channel has them from its
		// first use.
		dataFlowChannel.Configure(handlers);

		return new ChannelSession(dataFlowChannel, dataFlowChannel, channel, owner);
	}

	/// <summary>
	/// Built with isPooled false; its ReturnToPool override resets the request instead.
	/// </summary>
	private static Tls13Settings CreateSettings(int protocolVersion, IScopedLogger log, IDataRequest request)
		=> new Tls13Settings(protocolVersion, "TLS 1.3", request, false, log);

	/// <summary>
	/// sessionInfo, pendingInfo and lastMessage are captured outside the returned delegate, so
	/// receive context, pending early-data state and partly merged records carry over from one call
	/// to the next.
	/// </summary>
	private static Func<Tls13Result<HandshakeSession>, IContext, Task<Tls13Result<HandshakeMessage4>>> CreateSessionHandler(HandlerPipeline context)
	{
		var sessionInfo = default(TlsReceiveSupport.ReceiveContext);
		TlsPacketReceiver.EarlyDataState pendingInfo = null;
		DeserializeRecordResult lastMessage = null;
		var handshakeState = context.Owner;

		return async (session, flowContext) =>
		{
			// Clears the result of a previous call, so the loop below cannot end at once on a
			// stale active flag.
			handshakeState.IsActive = false;
			handshakeState.Context = null;

			try
			{
				// Starts as the inactive holder, so the loop reads at least one record.
				Tls13Result<ResourceHolder> result = handshakeState;

				do
				{
					// The new receive context is stored before the error check, so it advances
					// even when the read fails.
					var received = await context.ReadHandler(session.Value, sessionInfo, flowContext).ConfigureAwait(false);
					sessionInfo = received.Key;
					if (received.Current.HasError)
						return (Tls13Result<HandshakeMessage4>)received.Current.Error;

					var decoded = context.DecodeHandler(received.Current.Value, pendingInfo, flowContext);
					if (decoded.Current.HasError)
						return (Tls13Result<HandshakeMessage4>)decoded.Current.Error;
					// Unlike sessionInfo and lastMessage, pendingInfo is kept only when decoding
					// succeeds.
					pendingInfo = decoded.Key;

					var merged = context.MergeHandler(decoded.Current, lastMessage, flowContext);
					lastMessage = merged.Key;
					if (merged.Current.HasError)
						return (Tls13Result<HandshakeMessage4>)merged.Current.Error;

					var record = merged.Current.Value;
					// Application data ends the loop once the filter accepts it, ChangeCipherSpec
					// keeps reading, and alerts and handshake records are handled by the helpers.
					switch (record.ContentType)
					{
						case ContentType.ApplicationData:
							var filtered = context.FilterHandler(record, Unit.Default, flowContext).Current;
							if (filtered.HasError)
							{
								result = OutcomeExtensions.CastFailure<ResourceHolder>(filtered.Error);
								// This break leaves the switch; because result now holds an error,
								// HasValue is false and the loop ends.
								break;
							}
							handshakeState.IsActive = true;
							handshakeState.Context = filtered.Value;
							break;
						case ContentType.ChangeCipherSpec:
							handshakeState.IsActive = false;
							break;
						case ContentType.Alert:
							result = await ProcessAlertAsync(flowContext, (Tls13Result<DeserializeRecordResult>)record, context).ConfigureAwait(false);
							break;
						case ContentType.Handshake:
							result = await ProcessRecordsAsync(flowContext, record, context).ConfigureAwait(false);
							break;
						default:
							// Any other content type throws, and the catch below maps the
							// exception to a failure.
							throw new ArgumentOutOfRangeException();
					}
				}
				while (result.HasValue && !result.Value.IsActive);

				if (!result.HasError)
					return OutcomeExtensions.CastValue<HandshakeMessage4>(result.Value.Context);

				// On failure, FinishHandler runs with the error before it is returned.
				var failure = new Tls13Result<HandshakeMessage4>(result.Error);
				await context.FinishHandler(failure, Unit.Default, flowContext).ConfigureAwait(false);
				return failure;
			}
			catch (Exception ex)
			{
				// The exception is mapped using the session value and the pipeline root, then sent
				// through FinishHandler just like a returned error.
				var failure = HandshakeErrorMapper.MapException<HandshakeMessage4>(ex, session.Value, context.Root);
				await context.FinishHandler(failure, Unit.Default, flowContext).ConfigureAwait(false);
				return failure;
			}
		};
	}

	/// <summary>
	/// Splits one handshake record into messages and processes them in order until one makes the
	/// holder active or fails.
	/// </summary>
	private static async Task<Tls13Result<ResourceHolder>> ProcessRecordsAsync(IContext context, DeserializeRecordResult record, HandlerPipeline pipeline)
	{
		var holder = pipeline.Owner;
		var wrapped = pipeline.WrapHandler(record, holder.Items, context);
		// The split state is stored back before the outputs are examined, so partial message data
		// carries over to the next record.
		holder.Items = wrapped.Key;

		foreach (var message in wrapped.Outputs)
		{
			if (message.HasError)
				return (Tls13Result<ResourceHolder>)message.Error;

			// A HelloRequest, or the placeholder for a message not yet complete, stops processing of
			// the remaining messages in this record and returns an inactive holder, so the outer loop
			// goes on to read the next record.
			if (message.HasValue && (message.Value.Header.MessageType == HandshakeType2.HelloRequest || message.Value.Header.MessageType == HandshakeType2.EmptyPseudo))
			{
				holder.IsActive = false;
				return holder;
			}

			// Messages that neither fail nor activate the holder let processing continue; if all
			// are used up, the holder is returned inactive and the caller reads another record.
			var processed = await ProcessRecordAsync(message, context, pipeline).ConfigureAwait(false);
			if (processed.HasError || processed.Value.IsActive)
				return processed;
		}

		return holder;
	}

	/// <summary>
	/// Marks the holder active before processing, so a successfully resolved alert ends the session
	/// loop with the resolved value as its result.
	/// </summary>
	private static async Task<Tls13Result<ResourceHolder>> ProcessAlertAsync(IContext context, Tls13Result<DeserializeRecordResult> record, HandlerPipeline pipeline)
	{
		var holder = pipeline.Owner;
		holder.IsActive = true;

		var processed = await pipeline.ProcessHandler(pipeline.ConvertHandler(record), Unit.Default, context).ConfigureAwait(false);
		if (processed.Current.HasError)
			return (Tls13Result<ResourceHolder>)processed.Current.Error;

		var resolved = pipeline.ResolveHandler(processed.Current.Value, Unit.Default, context).Current;
		if (resolved.HasError)
			return (Tls13Result<ResourceHolder>)resolved.Error;

		holder.Context = resolved.Value;
		return holder;
	}

	/// <summary>
	/// Gives the channel direct access to the same per-message steps, acting on the same shared
	/// holder.
	/// </summary>
	private static Func<Tls13Result<HandshakeMessage3>, IContext, Task<Tls13Result<ResourceHolder>>> CreateRecordHandler(HandlerPipeline pipeline)
		=> (message, context) => ProcessRecordAsync(message, context, pipeline);

	/// <summary>
	/// Each step takes the previous step's result; extract and emit also take and return holder
	/// state, in Transport and Options.
	/// </summary>
	private static async Task<Tls13Result<ResourceHolder>> ProcessRecordAsync(Tls13Result<HandshakeMessage3> message, IContext context, HandlerPipeline pipeline)
	{
		var holder = pipeline.Owner;

		var applied = pipeline.ApplyHandler(message, Unit.Default, context);
		var extracted = OutcomeExtensions.MapWithArg<HandshakeMessage3, Certificate2, OutputBatch<Certificate2, Tls13Result<NextState>>>(applied.Current, pipeline.ExtractHandler, holder.Transport);
		if (!extracted.HasValue)
			return (Tls13Result<ResourceHolder>)extracted.Error;
		// Transport is saved before nextState is checked, so the extractor state advances even
		// when the message fails.
		holder.Transport = extracted.Value.Key;

		var nextState = extracted.Value.Current;
		if (nextState.HasError)
			return (Tls13Result<ResourceHolder>)nextState.Error;

		var collected = pipeline.CollectHandler(nextState, Unit.Default, context);
		var sent = OutcomeExtensions.MapWithArg<NextState, RecordSender.SenderState, OutputBatch<RecordSender.SenderState, Tls13Result<NextState>>>(collected.Current, pipeline.EmitHandler, holder.Options);
		if (sent.HasError)
			return (Tls13Result<ResourceHolder>)sent.Error;
		if (sent.Value.Current.HasError)
			return (Tls13Result<ResourceHolder>)sent.Value.Current.Error;

		// Options is saved only after both emit checks pass.
		holder.Options = sent.Value.Key;
		if (holder.Options.PendingTasks.Count > 0)
		{
			try
			{
				// Tasks left pending by the emit step are awaited before selection; any exception
				// they raise is passed to ExceptionHelper2.HandleException.
				await CompletedTasks.WhenAll(holder.Options.PendingTasks).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				ExceptionHelper2.HandleException(ex);
			}
		}

		var selected = OutcomeExtensions.MapWithTwoArgs<NextState, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>>(sent.Value.Current, pipeline.SelectHandler, Unit.Default, context);
		if (selected.HasError)
			return (Tls13Result<ResourceHolder>)selected.Error;
		if (selected.Value.Current.HasError)
			return (Tls13Result<ResourceHolder>)selected.Value.Current.Error;
		// Only a final batch that carries a value changes the holder; IsActive becomes true
		// exactly when that value is not null, and otherwise the holder goes back unchanged.
		if (selected.HasValue && selected.Value.IsFinal && selected.Value.Current.HasValue)
		{
			var result = selected.Value.Current.Value;
			holder.IsActive = result != null;
			holder.Context = result;
		}

		return holder;
	}

	/// <summary>
	/// decryptInfo is captured outside the returned delegate, so the decryptor's context carries
	/// over between send operations.
	/// </summary>
	private Func<Tls13Result<SendOperation>, IContext, Task<Tls13Result<HandshakeMessage4>>> CreateSendHandler(
		IScopedLogger recordLog,
		Callback<SendOperation, Tls13Result<SendOperation>> recordSelector,
		Func<SendOperation, HandshakeMessageHandler.HandshakeContext, IContext, Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>>> decryptor,
		Func<Tls13Result<HandshakeMessage4>, Unit, IContext, Task<OutputBatch<Unit, Tls13Result<HandshakeMessage4>>>> finishHandler)
	{
		var decryptInfo = default(HandshakeMessageHandler.HandshakeContext);

		return async (operation, context) =>
		{
			try
			{
				// An error in the incoming operation or from the record selector goes through
				// finishHandler before it is returned as a failure.
				if (operation.HasError)
				{
					await finishHandler((Tls13Result<HandshakeMessage4>)operation.Error, Unit.Default, context).ConfigureAwait(false);
					return OutcomeExtensions.CastFailure<HandshakeMessage4>(operation.Error);
				}

				var selected = recordSelector(operation.Value);
				if (selected.HasError)
				{
					await finishHandler((Tls13Result<HandshakeMessage4>)selected.Error, Unit.Default, context).ConfigureAwait(false);
					return OutcomeExtensions.CastFailure<HandshakeMessage4>(selected.Error);
				}

				var handled = await decryptor(selected.Value, decryptInfo, context).ConfigureAwait(false);
				// Only a successful decrypt updates the carried context.
				decryptInfo = handled.Key;
				return OutcomeExtensions.CastValue<HandshakeMessage4>(handled.Current);
			}
			catch (Exception ex)
			{
				// Exceptions are mapped with the operation value and the record logger, then sent
				// through finishHandler.
				var failure = HandshakeErrorMapper.MapException<HandshakeMessage4>(ex, operation.Value, recordLog);
				await finishHandler(failure, Unit.Default, context).ConfigureAwait(false);
				return failure;
			}
		};
	}

	public async ValueTask DisposeAsync()
	{
		await DisposeCoreAsync().ConfigureAwait(false);
		disposed = true;
	}

	/// <summary>
	/// Releases the record serializer, both reader pools and the state factory, in that order;
	/// subclasses may override this to add their own cleanup.
	/// </summary>
	protected virtual Task DisposeCoreAsync()
	{
		recordSerializer.Dispose();
		recordReaderPool.Dispose();
		messageReaderPool.Dispose();
		stateFactory.Dispose();
		return CompletedTasks.Completed;
	}

	protected void ThrowIfDisposed()
	{
		if (disposed)
			ExceptionHelper2.ThrowDisposed(GetType());
	}

	/// <summary>
	/// Maps each handshake message type to its reader; every reader shares one rules object and the
	/// given pool.
	/// </summary>
	private static IMessageDeserializer CreateMessageDeserializer(BigEndianReaderPool readerPool)
	{
		var rules = new ExtensionMessagesRules();
		return new HandshakeMessageDeserializer(new Dictionary<HandshakeType2, IMessageDeserializer>
		{
			{ HandshakeType2.Certificate, new CertificateMessageReader(rules, readerPool) },
			{ HandshakeType2.CertificateRequest, new CertificateRequestReader(rules, readerPool) },
			{ HandshakeType2.CertificateVerify, new CertificateVerifyReader(rules, readerPool) },
			{ HandshakeType2.ClientHello, new ClientHelloReader(rules, readerPool) },
			{ HandshakeType2.ServerHello, new ServerHelloReader(rules, readerPool) },
			{ HandshakeType2.EncryptedExtensions, new EncryptedExtensionsMessageReader(rules, readerPool) },
			{ HandshakeType2.EndOfEarlyData, new EndOfEarlyDataReader(rules, readerPool) },
			{ HandshakeType2.Finished, new HelloExtensionsDeserializer(rules, readerPool) },
			{ HandshakeType2.KeyUpdate, new SingleByteMessageReader(rules, readerPool) },
			{ HandshakeType2.NewSessionTicket, new EncryptedExtensionsReader(rules, readerPool) },
		}, rules, readerPool);
	}

	/// <summary>
	/// FeatureFlags2.AllowLegacyVersions picks the pool type: DefaultMessageFactory when false,
	/// BufferPool2 when true. Each call returns a new pool.
	/// </summary>
	private static BigEndianReaderPool CreateReaderPool()
	{
		if (!FeatureFlags2.AllowLegacyVersions)
			return new DefaultMessageFactory();

		return new BufferPool2();
	}

	/// <summary>
	/// Settings kept for read-limit and write-limit requests, which are not taken from the
	/// DelegatePool.
	/// </summary>
	private class Tls13Settings : Connection
	{
		public Tls13Settings(int protocolVersion, string name, IDataRequest request, bool isPooled, IScopedLogger log)
			: base(protocolVersion, name, request, isPooled, log)
		{
		}

		protected override void ReturnToPool() => Request.Reset();
	}
}
