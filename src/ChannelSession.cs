/*
 * Owns a sender, a receiver, a handshake controller and an optional extra disposable, and disposes
 * them together. The constructor rejects null for the three required parts. Once disposal has
 * finished, the accessors throw through ThrowIfDisposed, and synchronous Dispose blocks on the
 * asynchronous path.
 */
using System;
using System.Threading.Tasks;

internal class ChannelSession : IAsyncDisposable, IDisposable
{
    private bool isDisposed;
    private readonly IAsyncReadWriter sender;
    private readonly ChannelReceiver receiver;
    private readonly ControllerBase handshakeController;
    private readonly IDisposable? cleanup;

    public async ValueTask DisposeAsync()
    {
        await DisposeCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread until asynchronous disposal finishes, and Wait wraps any exception
    /// from it in an AggregateException.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().Wait();

    public IAsyncReadWriter Sender
    {
        get
        {
            ThrowIfDisposed();
            return this.sender;
        }
    }

    public ChannelReceiver Receiver
    {
        get
        {
            ThrowIfDisposed();
            return this.receiver;
        }
    }

    public ControllerBase HandshakeController
    {
        get
        {
            ThrowIfDisposed();
            return this.handshakeController;
        }
    }

    /// <summary>
    /// Disposes in a fixed order: sender, receiver, handshake controller, then the optional
    /// cleanup. The flag is set only after all of them complete, so if one throws, the later parts
    /// are not disposed and the accessors still return their values.
    /// </summary>
    protected virtual async Task DisposeCoreAsync()
    {
        await this.sender.DisposeAsync().ConfigureAwait(false);
        await this.receiver.DisposeAsync().ConfigureAwait(false);
        await this.handshakeController.DisposeAsync().ConfigureAwait(false);
        this.cleanup?.Dispose();
        this.isDisposed = true;
    }

    protected virtual void ThrowIfDisposed()
    {
        if(this.isDisposed)
        {
            ExceptionHelper2.ThrowDisposed(this.GetType());
        }
    }
    public ChannelSession(IAsyncReadWriter sender, ChannelReceiver receiver, ControllerBase handshakeController, IDisposable? cleanup = null)
    {
        if(sender == null)
            throw new ArgumentNullException(nameof(sender));
        
        if(receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        
        if(handshakeController == null)
            throw new ArgumentNullException(nameof(handshakeController));
        
        this.sender = sender;
        this.receiver = receiver;
        this.handshakeController = handshakeController;
        this.cleanup = cleanup;
        this.isDisposed = false;
    }
}
