using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Tracks the life of a channel owned by <typeparamref name="T"/>: sends and receives in flight,
/// a one-time shutdown of the sending side and a one-time close. After shutdown sends are refused;
/// after close every use is refused. Shutdown and close run their action once, and every caller
/// gets the task of that single run.
/// </summary>
internal sealed class OperationGate<T>
{
    private readonly object sync = new object();
    private int activeSends;
    private int activeReceives;
    private long lastActivity;
    private Task shutdownTask;
    private Task closeTask;
    private TaskCompletionSource<bool> idle;

    public bool IsShutdown
    {
        get
        {
            lock (sync) return shutdownTask != null;
        }
    }

    public bool IsClosed
    {
        get
        {
            lock (sync) return closeTask != null;
        }
    }

    #region checks

    public void CheckNotDisposed()
    {
        if (IsClosed) throw new ObjectDisposedException(typeof(T).Name);
    }

    public void EnsureNotDisposed() => CheckNotDisposed();

    public void ThrowIfClosed() => CheckNotDisposed();

    public void CheckCanSend()
    {
        if (IsShutdown) throw new InvalidOperationException("Cannot send data after the sending side has been shut down.");
    }

    public void EnsureCanSend() => CheckCanSend();

    #endregion

    #region operations

    /// <summary>
    /// Records use of the channel.
    /// </summary>
    public void Touch() => Interlocked.Exchange(ref lastActivity, Environment.TickCount64);

    public void BeginSend()
    {
        Touch();
        lock (sync) activeSends++;
    }

    public void EndSend()
    {
        lock (sync)
        {
            activeSends--;
            SignalIfIdle();
        }
    }

    public void BeginReceive()
    {
        Touch();
        lock (sync) activeReceives++;
    }

    public void EndReceive()
    {
        lock (sync)
        {
            activeReceives--;
            SignalIfIdle();
        }
    }

    private void SignalIfIdle()
    {
        if (activeSends > 0 || activeReceives > 0 || idle == null) return;
        TaskCompletionSource<bool> done = idle;
        idle = null;
        done.TrySetResult(true);
    }

    /// <summary>
    /// Completes when no send or receive is in flight.
    /// </summary>
    public Task WaitAsync()
    {
        lock (sync)
        {
            if (activeSends == 0 && activeReceives == 0) return Task.CompletedTask;
            if (idle == null) idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return idle.Task;
        }
    }

    #endregion

    #region shutdown and close

    /// <summary>
    /// Shuts down the sending side once: further sends are refused at once, and the action runs
    /// when no send is in flight.
    /// </summary>
    public Task ShutdownAsync(Func<Task> shutdown)
    {
        if (shutdown == null) throw new ArgumentNullException(nameof(shutdown));
        TaskCompletionSource<bool> run;
        lock (sync)
        {
            if (shutdownTask != null) return shutdownTask;
            run = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            shutdownTask = run.Task;
        }
        Complete(run, RunShutdownAsync(shutdown));
        return run.Task;
    }

    public Task OfferShutdownAsync(Func<Task> shutdown) => ShutdownAsync(shutdown);

    private async Task RunShutdownAsync(Func<Task> shutdown)
    {
        while (true)
        {
            Task wait;
            lock (sync)
            {
                if (activeSends == 0) break;
                if (idle == null) idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                wait = idle.Task;
            }
            await wait.ConfigureAwait(false);
        }
        await shutdown().ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the channel once: every later use is refused, and the action runs.
    /// </summary>
    public Task CloseAsync(Func<Task> close)
    {
        if (close == null) throw new ArgumentNullException(nameof(close));
        TaskCompletionSource<bool> run;
        lock (sync)
        {
            if (closeTask != null) return closeTask;
            run = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            closeTask = run.Task;
        }
        Task action;
        try
        {
            action = close();
        }
        catch (Exception ex)
        {
            action = Task.FromException(ex);
        }
        Complete(run, action);
        return run.Task;
    }

    public Task OfferRefuseAsync(Func<Task> refuse) => CloseAsync(refuse);

    /// <summary>
    /// Passes the outcome of the action task to the shared task.
    /// </summary>
    private static void Complete(TaskCompletionSource<bool> run, Task action)
    {
        action.ContinueWith(t =>
        {
            if (t.IsFaulted) run.TrySetException(t.Exception.InnerExceptions);
            else if (t.IsCanceled) run.TrySetCanceled();
            else run.TrySetResult(true);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    #endregion

    public override string ToString()
    {
        lock (sync)
        {
            return StringFormatter.Format("{0}: sends={1}, receives={2}, shutdown={3}, closed={4}",
                typeof(T).Name, activeSends, activeReceives, shutdownTask != null, closeTask != null);
        }
    }
}
