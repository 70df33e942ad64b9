/*
 * Stream base class where synchronous and asynchronous disposal both try the same gate before
 * running their cleanup hook, so which hook runs depends on which path enters the gate first.
 */
using System;
using System.IO;
using System.Threading.Tasks;

internal abstract class AsyncStreamBase : Stream, IAsyncDisposable
{
    private readonly AccessGate closed = new AccessGate();

    public override async ValueTask DisposeAsync()
    {
        try
        {
            await DisposeAsyncCore().ConfigureAwait(false);
            // Passing false skips the OnDisposing branch after the asynchronous hook has run,
            // while still reaching base stream disposal.
            Dispose(false);
            GC.SuppressFinalize(this);
        }
        catch
        {
            // Ignore
        }
    }

    protected virtual Task DisposeAsyncHook() => Task.CompletedTask;

    protected virtual void OnDisposing()
    {
        // Nothing to clean here
    }

    protected async ValueTask DisposeAsyncCore()
    {
        if (closed.TryEnter())
        {
            await DisposeAsyncHook().ConfigureAwait(false);
        }
    }

    public void CloseStream() => base.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (closed.TryEnter())
            {
                OnDisposing();
            }
        }
        // Base disposal runs even when the gate was not entered.
        base.Dispose(disposing);
    }
}
