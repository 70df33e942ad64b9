/*
 * Base class for handshake messages and pseudo messages. A header passed in is kept; otherwise the
 * first read of Header builds one from the subclass's GetMessageType and GetBodyLength and caches
 * it, so later changes to the body do not update it. Setting RawPayload stores the bytes and
 * copies their first four into the header's LengthBytes. Dispatch checks its argument and calls
 * the subclass's Accept, and every member that calls EnsureNotDisposed throws after Dispose.
 */
using System;

internal abstract class HandshakeMessage3 : IDisposable
{
    private bool disposed;
    private MessageHeader header;
    private ByteSegment<byte> rawPayload;

    public abstract string GetName();
    protected abstract int GetBodyLength();
    protected abstract HandshakeType2 GetMessageType();

    protected HandshakeMessage3(MessageHeader header)
    {
        this.header = header;
        disposed = false;
    }

    protected HandshakeMessage3() : this(null) { }

    public MessageHeader Header
    {
        get
        {
            EnsureNotDisposed();

            MessageHeader current = header;

            if (!(current is object))
                current = header = CreateHeader();

            return current;
        }
    }

    public virtual ByteSegment<byte> RawPayload
    {
        get
        {
            EnsureNotDisposed();
            return rawPayload;
        }
        set
        {
            EnsureNotDisposed();
            rawPayload = value;
            UpdateLengthBytes();
        }
    }

    public virtual ByteSegment<byte> Payload
    {
        get
        {
            EnsureNotDisposed();
            return this.RawPayload;
        }
    }

    public virtual bool IsPseudoMessage
    {
        get
        {
            EnsureNotDisposed();
            return false;
        }
    }

    public void Dispose()
    {
        // Dispose(true) runs before the flag is set, so a second call runs it again; the
        // subclasses here that own resources guard against releasing them twice.
        Dispose(true);
        disposed = true;
    }

    public virtual Tls13Result<NextState> Dispatch(Certificate2 connectionState)
    {
        EnsureNotDisposed();

        if (!(connectionState is object))
            throw new System.ArgumentNullException("connectionState");

        return Accept(connectionState);
    }

    public virtual Optional<ProtocolVersion3> GetSupportedVersions()
    {
        return Optional<ProtocolVersion3>.None;
    }

    public override string ToString()
    {
        EnsureNotDisposed();
        return this.GetName();
    }

    protected virtual MessageHeader CreateHeader()
    {
        EnsureNotDisposed();
        return new MessageHeader(this.GetMessageType(), (UInt24)this.GetBodyLength());
    }

    protected virtual void Dispose(bool disposing)
    { }

    protected virtual void EnsureNotDisposed()
    {
        if (disposed)
            ExceptionHelper2.ThrowDisposed(this.GetType());
    }

    private void UpdateLengthBytes()
    {
        // An empty payload clears LengthBytes, and otherwise the first four bytes are taken, which
        // is the only non-empty length MessageHeader accepts. Reading Header here may build the
        // header first.
        this.Header.LengthBytes = ((this.rawPayload.IsEmpty) ? (ByteSegment<byte>.Empty) : (this.rawPayload.Slice(0, 4)));
    }

    protected abstract Tls13Result<NextState> Accept(Certificate2 connectionState);
}
