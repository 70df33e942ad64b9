/*
 * Wraps a Stream so it can serve as a byte channel, forwarding reads and writes to the stream
 * after checks on a shared OperationGate. Disposal runs through ShutdownAsync: it flushes, then
 * closes through the gate, which calls OnClosingAsync to release the stream and drop the
 * reference. Errors from flush and close are discarded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

// ReSharper disable once CheckNamespace

internal class AsyncStreamWrapper : IChannel, IAsyncReadWriter, IBufferedChannel, IDisposable, IAsyncDisposable, IAsyncReader
{
    private Stream m_stream;
    private readonly OperationGate<AsyncStreamWrapper> m_gate;
    private bool m_disposed;

    public AsyncStreamWrapper(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException("stream");

        this.m_stream = stream;
        this.m_gate = new OperationGate<AsyncStreamWrapper>();
        this.m_disposed = false;
    }

    /// <summary>
    /// Only the disposal check applies here, not CheckCanSend, so reading still works after
    /// FlushAsync has ended the sending side.
    /// </summary>
    public async Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        this.m_gate.CheckNotDisposed();
        int num = await this.m_stream.ReadAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
        return num;
    }

    /// <summary>
    /// Returns the whole segment length once the write completes; for example, offset 4 and count
    /// 10 returns 10.
    /// </summary>
    public async Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        this.m_gate.CheckNotDisposed();
        this.m_gate.CheckCanSend();
        await this.m_stream.WriteAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
        return buffer.Count;
    }

    public async Task FlushAsync()
    {
        this.m_gate.CheckNotDisposed();
        // The stream has no half-close: flushing it ends the sending side, and only the first
        // flush runs.
        await this.m_gate.ShutdownAsync(new Func<Task>(this.m_stream.FlushAsync)).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await this.ShutdownAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the caller until the asynchronous shutdown finishes.
    /// </summary>
    public void Dispose() => this.DisposeAsync().AsTask().Wait();

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing || this.m_stream == null)
            return;
        this.m_stream.Dispose();
        this.m_stream = (Stream)null;
    }

    protected virtual async ValueTask DisposeStreamAsync()
    {
        if (this.m_stream != null)
        {
            await this.m_stream.DisposeAsync().ConfigureAwait(false);
            this.m_stream = (Stream)null;
        }
    }

    /// <summary>
    /// The finally block makes close run even when flush throws, and the empty catch keeps disposal
    /// from throwing.
    /// </summary>
    private async Task ShutdownAsync()
    {
        try
        {
            try
            {
                await FuncUtils.RunAsync(new Func<Task>(this.FlushAsync)).ConfigureAwait(false);
            }
            finally
            {
                await FuncUtils.RunAsync(new Func<Task>(this.CloseAsync)).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// In this class DisposeStreamAsync nulls m_stream first, so Dispose(true) then finds null and
    /// returns without disposing again.
    /// </summary>
    private async ValueTask DisposeCoreAsync()
    {
        if (this.m_disposed)
            await CompletedTasks.Completed.ConfigureAwait(false);
        await this.DisposeStreamAsync().ConfigureAwait(false);
        this.Dispose(true);
        this.m_disposed = true;
    }

    private Task CloseAsync() => this.m_gate.CloseAsync(new Func<Task>(this.OnClosingAsync));

    private async Task OnClosingAsync()
    {
        await this.DisposeCoreAsync().ConfigureAwait(false);
    }
}
