/*
 * Wraps a lower IChannel in a TLS 1.3 channel whose record work is done by a session that the
 * entry nodes factory builds; that session supplies the sender, the receiver and the handshake
 * controller this class delegates to. Every read and write first waits on the controller's
 * handshake task, so application data only moves once the handshake has finished. Disposal flushes
 * the sender and then the lower layer, disposes the session, and finally disposes the lower layer,
 * logging each failure and going on. Transport and socket queries pass through to the lower layer
 * when it is itself an IEntryProvider.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

internal class Tls13Channel :
    ChannelBase,
    IChannel,
    IAsyncReadWriter,
    IBufferedChannel,
    IDisposable,
    IAsyncDisposable,
    IAsyncReader,
    ChannelReceiver,
    IEntryProvider,
    IReadableFlow
{
    private const string component = nameof(Tls13Channel);

    public Tls13Channel(IChannel lowerLayer, EntryNodesFactory dataFlowEntryNodesFactory, Tls13Configuration channelSettings)
        : this(lowerLayer, dataFlowEntryNodesFactory, NullScopedLogger.Instance, channelSettings)
    {
    }

    /// <summary>
    /// The lower layer, factory and settings are required, but a null logger falls back to the null
    /// logger instead of throwing.
    /// </summary>
    public Tls13Channel(IChannel lowerLayer, EntryNodesFactory dataFlowEntryNodesFactory, IScopedLogger logger, Tls13Configuration channelSettings)
    {
        if (lowerLayer == null)
            throw new ArgumentNullException(nameof(lowerLayer));

        if (dataFlowEntryNodesFactory == null)
            throw new ArgumentNullException(nameof(dataFlowEntryNodesFactory));

        if (channelSettings == null)
            throw new ArgumentNullException(nameof(channelSettings));

        // Taken from a shared static counter that is incremented atomically, so the first channel
        // gets 1, the next 2, and so on, even across threads.
        this.id = GetNextId();
        this.lowerLayer = lowerLayer;

        this.dataFlowEntryNodesFactory = dataFlowEntryNodesFactory;
        this.channelSettings = channelSettings;

        this.logger = logger ?? NullScopedLogger.Instance;

        // Must run before CreateReceiverFlow, because it assigns the receiver field; called
        // earlier, the receiver would still be null and receiverFlow would always be None.
        SetupTlsDataFlow(lowerLayer);

        this.receiverFlow = CreateReceiverFlow();
        this.lowerLayerFlow = CreateLowerLayerFlow();

        this.isDisposed = false;
    }

    public virtual Task<Tls13Result<TlsVersion>> HandshakeAsync(ClientHelloMessage clientHello) => controller.StartHandshakeAsync(clientHello);

    public Task ShutdownAsync() => controller.DisposeAsync().AsTask();

    public async Task<int> ReadAsync(ChannelOption option)
    {
        // Awaiting the handshake task makes a failed handshake surface here instead of reaching
        // the receiver.
        await controller.HandshakeTask.ConfigureAwait(false);
        return await receiver.ReadAsync(option).ConfigureAwait(false);
    }

    public async Task<int> ReadAsync(ChannelOption option, TimeSpan timeout)
    {
        await controller.HandshakeTask.ConfigureAwait(false);
        return await receiver.ReadAsync(option, timeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Data receiver of an upper layer.
    /// </summary>
    /// <param name="bytes">
    /// Buffer for storing received data.
    /// </param>
    /// <returns>
    /// Operation task.
    /// Number of bytes received.
    /// </returns>
    public virtual Task<int> ReadAsync(ArraySegment<byte> bytes)
    {
        // While the handshake is still running, the read is wrapped in an async method that awaits
        // it first.
        if (!controller.HandshakeTask.IsCompleted)
            return ReceiveRecordAsync(bytes);

        // The handshake task is already complete here, so this returns at once unless it has to
        // raise the handshake's failure before the receiver is used.
        TaskExtensions.WaitRethrowFirst(controller.HandshakeTask);
        return receiver.ReadAsync(bytes);
    }

    public virtual Task<int> WriteAsync(ArraySegment<byte> bytes)
    {
        // Same split as ReadAsync: writes issued before the handshake ends are queued behind it by
        // SendRecordAsync.
        if (!controller.HandshakeTask.IsCompleted)
            return SendRecordAsync(bytes);

        TaskExtensions.WaitRethrowFirst(controller.HandshakeTask);
        return sender.WriteAsync(bytes);
    }

    /// <summary>
    /// Shuts down upper and lower layers.
    /// </summary>
    /// <returns>Operation task.</returns>
    public virtual async Task FlushAsync()
    {
        logger.Write(LogLevel.Verbose, "TLS", $"{nameof(Tls13Channel)} - shutting down.");

        // Each flush step has its own catch, so a failing sender flush still lets the lower layer
        // be flushed.
        try
        {
            await sender.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.Write(LogLevel.Verbose, "TLS", ex.ToString());
        }

        try
        {
            logger.Write(LogLevel.Verbose, "TLS", $"{nameof(Tls13Channel)} - shutting down lower layer.");
            await lowerLayer.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.Write(LogLevel.Verbose, "TLS", ex.ToString());
        }
    }

    async Task<int> IReadableFlow.ReceiveAsync()
    {
        // Which flow answers depends on the handshake state at the moment of the call; see
        // GetReadableFlow.
        return await GetReadableFlow().ReceiveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread until asynchronous disposal has finished.
    /// </summary>
    public virtual void Dispose() => DisposeAsync().AsTask().Wait();

    /// <summary>
    /// Flushes the channel.
    /// Disposes of the session.
    /// Disposes of the lower layer.
    /// </summary>
    /// <returns>Operation task.</returns>
    public virtual async ValueTask DisposeAsync()
    {
        // A repeated call returns at once; the flag is only set in the finally block, so even a
        // disposal that throws leaves the channel marked disposed.
        if (isDisposed)
            return;

        try
        {
            // Flushing comes first so pending data is written out before the session and the lower
            // layer are torn down.
            await FlushAsync().ConfigureAwait(false);

            try
            {
                logger.Write(LogLevel.Verbose, "TLS", $"{nameof(Tls13Channel)} - Disposing tlsDataFlow.");
                await session.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Write(LogLevel.Verbose, "TLS", ex.ToString());
            }

            try
            {
                logger.Write(LogLevel.Verbose, "TLS", $"{nameof(Tls13Channel)} - Disposing LowerLayer.");
                await lowerLayer.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Write(LogLevel.Verbose, "TLS", ex.ToString());
            }
        }
        catch (Exception ex)
        {
            // Catches anything that escapes the inner handlers, such as a logger failure, so
            // DisposeAsync itself does not throw from these steps.
            LogWriter.Write(logger, LogLevel.Verbose, "TLS", $"{nameof(Tls13Channel)} - Exception while disposing LowerLayer: {{0}}", ex);
        }
        finally
        {
            isDisposed = true;
        }
    }

    /// <summary>
    /// Throws when the channel has already been disposed.
    /// Compiled in debug builds only.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void CheckNotDisposed()
    {
        if (isDisposed)
        {
            ExceptionHelper2.ThrowDisposed(GetType());
        }
    }

    private static int GetNextId() => Interlocked.Increment(ref idGenerator);

    private void SetupTlsDataFlow(IChannel lnr)
    {
        // The session is built over the lower layer and tagged with this channel's id and
        // settings; its sender, receiver and controller are stored for the life of the channel.
        session = dataFlowEntryNodesFactory.CreateHandshakeChannel(lnr, ChannelId, logger, channelSettings);

        this.sender = session.Sender;
        this.receiver = session.Receiver;
        this.controller = session.HandshakeController;
    }

    private Optional<IEntryProvider> GetEntryProvider()
    {
        // The as-cast yields null when the lower layer does not implement IEntryProvider, which
        // becomes None.
        IEntryProvider entryProvider = lowerLayer as IEntryProvider;
        return entryProvider != null ? OptionalFactory.Some(entryProvider) : Optional<IEntryProvider>.None;
    }

    private IReadableFlow GetReadableFlow()
    {
        // Before the handshake completes, reads come from the lower layer's flow; afterwards they
        // come from the TLS receiver's flow.
        return HandshakeTask.IsCompleted
            ? receiverFlow.GetValue()
            : lowerLayerFlow.GetValue();
    }

    private Optional<IReadableFlow> CreateLowerLayerFlow()
    {
        IReadableFlow readableFlow = lowerLayer as IReadableFlow;
        return readableFlow != null ? OptionalFactory.Some(readableFlow) : Optional<IReadableFlow>.None;
    }

    private Optional<IReadableFlow> CreateReceiverFlow()
    {
        // None when the session's receiver does not also implement IReadableFlow.
        IReadableFlow readableFlow = receiver as IReadableFlow;
        return readableFlow != null ? OptionalFactory.Some(readableFlow) : Optional<IReadableFlow>.None;
    }

    private async Task<int> ReceiveRecordAsync(ArraySegment<byte> bytes)
    {
        await controller.HandshakeTask.ConfigureAwait(false);
        return await receiver.ReadAsync(bytes).ConfigureAwait(false);
    }

    private async Task<int> SendRecordAsync(ArraySegment<byte> bytes)
    {
        await controller.HandshakeTask.ConfigureAwait(false);
        return await sender.WriteAsync(bytes).ConfigureAwait(false);
    }

    /// <summary>
    /// Channel label. Serves mainly for logging purpose.
    /// </summary>
    public string Label => component;

    /// <summary>
    /// Unique identifier of this channel instance.
    /// </summary>
    public int ChannelId => id;

    /// <summary>
    /// Channel's lower layer.
    /// </summary>
    public IChannel LowerLayer => lowerLayer;

    /// <summary>
    /// Completes when the handshake has finished.
    /// </summary>
    public Task HandshakeTask => controller.HandshakeTask;

    /// <summary>
    /// Information about channel parameters.
    /// </summary>
    public Task<StateId> NegotiatedParameters => controller.GetHandshakeStateAsync();

    Optional<ITransport2> IEntryProvider.Transport
    {
        get
        {
            // Select maps the provider to its Transport, which is itself optional, and Flatten
            // collapses the nested result, giving None when the lower layer is no IEntryProvider
            // or has no transport.
            return MaybeExtensions.Flatten(MaybeExtensions.Select(GetEntryProvider(), provider => provider.Transport));
        }
    }

    Optional<Socket> IEntryProvider.Socket
    {
        get
        {
            return MaybeExtensions.Flatten(MaybeExtensions.Select(GetEntryProvider(), provider => provider.Socket));
        }
    }

    private static int idGenerator;

    private readonly EntryNodesFactory dataFlowEntryNodesFactory;
    private readonly Tls13Configuration channelSettings;

    private readonly int id;
    private readonly IScopedLogger logger;
    private readonly IChannel lowerLayer;

    /// <summary>
    /// Both flows are resolved once in the constructor and chosen between per read by
    /// GetReadableFlow.
    /// </summary>
    [SensitiveData]
    private Optional<IReadableFlow> lowerLayerFlow;
    [SensitiveData]
    private Optional<IReadableFlow> receiverFlow;

    private bool isDisposed;

    /// <summary>
    /// These four are assigned only in SetupTlsDataFlow during construction and are not replaced
    /// afterwards.
    /// </summary>
    private ControllerBase controller;
    private ChannelReceiver receiver;
    private IAsyncReadWriter sender;
    private ChannelSession session;
}
