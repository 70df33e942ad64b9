/*
 * Completes task completion sources with a result, one or several exceptions, or cancellation,
 * each by one direct call. The bool forms return false when the task was already finished, while
 * the void forms throw InvalidOperationException in that case.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Completes task sources; the Try forms report whether this call completed the task.
/// </summary>
internal static class CompletionHelper
{
    public static bool scv<T>(TaskCompletionSource<T> source, T result) => source.TrySetResult(result);

    public static void scw<T>(TaskCompletionSource<T> source, T result) => source.SetResult(result);

    public static bool scx<T>(TaskCompletionSource<T> source, Exception exception) => source.TrySetException(exception);

    public static void scy<T>(TaskCompletionSource<T> source, Exception exception) => source.SetException(exception);

    /// <summary>
    /// The task faults with every given exception collected in its AggregateException; an empty
    /// sequence throws ArgumentException.
    /// </summary>
    public static bool scz<T>(TaskCompletionSource<T> source, IEnumerable<Exception> exceptions) => source.TrySetException(exceptions);

    public static void sda<T>(TaskCompletionSource<T> source, IEnumerable<Exception> exceptions) => source.SetException(exceptions);

    public static bool sdb<T>(TaskCompletionSource<T> source) => source.TrySetCanceled();

    public static void sdc<T>(TaskCompletionSource<T> source) => source.SetCanceled();
}
