/*
 * Represents one outgoing protocol message as a reusable data request. Initialize binds the
 * message, offset, position, completion and optional traffic keys, and copies the encryptor and
 * record counter out of those keys. A reset disposes the key state. In strict mode it also
 * disposes a handshake payload, releases the byte segment and calls Start. A channel dispatches
 * the operation through Accept, which passes it to SendAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal class SendOperation : DataRequest, IOperationHost, HandshakeMessage4
{
    private Optional<TrafficKeyStateBase> keyState;
    private Continuation<SendOperation> continuation;
    /// <summary>
    /// Marked volatile so a Cancel2 call from another thread is seen by a later DisposeChunks.
    /// </summary>
    private volatile bool isCanceled;

    public SendOperation(ProtocolMessage message, int offset, long position, Optional<TrafficKeyStateBase> trafficKeys, CompletionSource<int> completion, CancellationToken cancellationToken, CancellationTokenSource cancellationSource, int timeout)
        : base(HandshakeRoles.Default2, message.Data, completion, offset, position, cancellationToken, cancellationSource, timeout)
            => Initialize(message, offset, position, trafficKeys, completion, cancellationToken, cancellationSource, timeout, null);
    protected SendOperation() { }
    public ContentType Header => Info.Type;
    public Optional<object> Payload => Info.Extensions;
    public Optional<AeadEncryptor3> Buffer { get; private set; }
    public IRecordCounterSplit State { get; private set; }
    public ByteSegment<byte> Bytes { get; private set; }
    public ProtocolMessage Info { get; private set; }
    /// <summary>
    /// Does nothing when there are no keys or they are already disposed. After cancellation it
    /// disposes the object returned by GetSelf instead of the stored state.
    /// </summary>
    public virtual void DisposeChunks()
    {
        var keys = keyState;
        if (keys.IsNone)
            return;
        var state = keys.GetValue();
        if (state.IsDisposed)
            return;
        if (isCanceled)
            state = state.GetSelf();
        state.Dispose();
    }
    /// <summary>
    /// Returns the same instance so the call can be chained.
    /// </summary>
    public virtual SendOperation WithBytes(ByteSegment<byte> bytes)
    {
        Bytes = bytes;
        return this;
    }
    public virtual void Cancel2()
        => isCanceled = true;
    public void Initialize(ProtocolMessage sendDataInfo, int offset, long position, Optional<TrafficKeyStateBase> trafficKeys, CompletionSource<int> completion, CancellationToken cancellationToken, CancellationTokenSource cancellationSource, int timeout, Continuation<SendOperation> next)
    {
        if (sendDataInfo is null)
            throw new ArgumentNullException(nameof(sendDataInfo));
        Initialize(HandshakeRoles.Default2, sendDataInfo.Data, completion, offset, position, cancellationToken, cancellationSource, timeout);
        Info = sendDataInfo;
        keyState = trafficKeys;
        // Without keys, Buffer becomes None and State becomes RecordCounter.Null, so State is
        // still assigned.
        if (trafficKeys.HasValue)
        {
            var keys = trafficKeys.GetValue();
            Buffer = keys.Encryptor;
            State = keys.RecordCounter;
        }
        else
        {
            Buffer = Optional<AeadEncryptor3>.None;
            State = RecordCounter.Null;
        }
        // Cleared on every Initialize so a cancel from an earlier use does not carry over.
        isCanceled = false;
        continuation = next;
    }
    protected override void OnReset()
    {
        // Key disposal runs before the strict-mode check, so it happens even when strict mode is
        // off.
        DisposeChunks();
        if (!FeatureFlags2.EnableStrictMode)
            return;
        if (Header == ContentType.Handshake)
        {
            var payload = Info.Extensions;
            // For handshake messages, the extensions object is cast to HandshakeState2 and
            // disposed.
            if (payload.HasValue)
            {
                payload = Info.Extensions;
                (payload.GetValue() as HandshakeState2).Dispose();
            }
        }
        BufferReleaseExtensions.Release(Bytes);
        Start();
    }
    protected override void OnStart()
            => Bytes = ByteSegment<byte>.Empty;
    Task HandshakeMessage4.Accept(IChannel2 channel)
        => channel.SendAsync(this);
    SendOperation IOperationHost.Self => this;
    /// <summary>
    /// Length comes from the base Segment, not from Bytes.
    /// </summary>
    int IOperationHost.Length => Segment.Length;
    /// <summary>
    /// Yields an empty instance that Initialize must fill before use.
    /// </summary>
    public static SendOperation Create()
        => new();
}
