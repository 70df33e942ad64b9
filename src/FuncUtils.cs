using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Delegate helpers: shared empty delegates, memoization and invocation with or without
/// swallowing errors.
/// </summary>
internal static class FuncUtils
{
    public static readonly Action EmptyAction = () => { };

    public static readonly Func<bool> False = () => false;

    /// <summary>
    /// The value is computed on the first call only, once even under concurrent first calls.
    /// </summary>
    public static Func<TResult> Memoize<TResult>(Func<TResult> function)
    {
        if (function == null) throw new ArgumentNullException(nameof(function));
        var lazy = new Lazy<TResult>(function, LazyThreadSafetyMode.ExecutionAndPublication);
        return () => lazy.Value;
    }

    /// <summary>
    /// Each argument's result is computed once and then given from the cache.
    /// </summary>
    public static Func<TArg, TResult> Memoize<TResult, TArg>(Func<TArg, TResult> function)
    {
        if (function == null) throw new ArgumentNullException(nameof(function));
        var cache = new ConcurrentDictionary<TArg, Lazy<TResult>>();
        return arg => cache.GetOrAdd(arg, a => new Lazy<TResult>(() => function(a), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    public static Func<TArg, TResult> FuncMemoize<TResult, TArg>(Func<TArg, TResult> function) => Memoize<TResult, TArg>(function);

    public static void Invoke(Action action) => action();

    /// <summary>
    /// Calls the function; an exception it throws comes back as a faulted task.
    /// </summary>
    public static Task Invoke(Func<Task> function)
    {
        try
        {
            return function() ?? Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public static Task RunAsync(Func<Task> function) => Invoke(function);

    public static Task lcy(Func<Task> function) => Invoke(function);

    /// <summary>
    /// Calls the action and ignores any exception.
    /// </summary>
    public static void TryInvoke(Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Awaits the function's task and ignores any exception.
    /// </summary>
    public static async Task TryInvokeAsync(Func<Task> function)
    {
        try
        {
            await function().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    public static async Task InvokeSafeAsync<T>(Func<Task<T>> function)
    {
        try
        {
            await function().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Wraps the handler so that an exception it throws comes back as a faulted task.
    /// </summary>
    public static Func<T1, T2, Task> Wrap<T1, T2>(Func<T1, T2, Task> handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        return (a, b) => Invoke(() => handler(a, b));
    }

    public static Func<T1, T2, Task> lco<T1, T2>(Func<T1, T2, Task> handler) => Wrap(handler);
}
