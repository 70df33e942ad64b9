using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Ready-made tasks, and helpers that wrap work or results into tasks.
/// </summary>
internal static class CompletedTasks
{
    public static readonly Task Completed = Task.CompletedTask;

    public static Task CompletedTask => Task.CompletedTask;

    public static Task ebw => Task.CompletedTask;

    public static ValueTask CompletedValueTask => default;

    public static readonly Task<int> Zero = Task.FromResult(0);

    public static Task<T> rqa<T>(T value) => Task.FromResult(value);

    /// <summary>
    /// Runs the function now, on the calling thread, and gives its result or its exception as a
    /// finished task.
    /// </summary>
    public static Task<T> Invoke<T>(Func<T> function)
    {
        try
        {
            return Task.FromResult(function());
        }
        catch (OperationCanceledException ex)
        {
            return Task.FromCanceled<T>(ex.CancellationToken.IsCancellationRequested ? ex.CancellationToken : new CancellationToken(true));
        }
        catch (Exception ex)
        {
            return Task.FromException<T>(ex);
        }
    }

    /// <summary>
    /// Runs the action on the thread pool.
    /// </summary>
    public static Task Run(Action<object> action, object state)
        => Task.Factory.StartNew(action, state, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);

    /// <summary>
    /// Runs the function on the thread pool.
    /// </summary>
    public static Task<T> rpv<T>(Func<object, T> function, object state)
        => Task.Factory.StartNew(function, state, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);

    /// <summary>
    /// Wraps a Begin/End pair of the asynchronous programming model.
    /// </summary>
    public static Task<T> FromAsync<T>(Func<AsyncCallback, IAsyncResult> begin, Func<IAsyncResult, T> end)
        => Task.Factory.FromAsync((callback, state) => begin(callback), end, null);

    public static Task WhenAll(IEnumerable<Task> tasks) => Task.WhenAll(tasks);
}
