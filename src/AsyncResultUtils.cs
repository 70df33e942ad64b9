using System;
using System.Threading.Tasks;

/// <summary>
/// Exposes tasks through the Begin/End pattern: the returned IAsyncResult carries the caller's
/// state, the callback runs when the task ends, and End gives the result or throws the task's
/// exception.
/// </summary>
internal static class AsyncResultUtils
{
    public static IAsyncResult Begin(AsyncCallback callback, object state, Task task)
    {
        var source = new TaskCompletionSource<bool>(state);
        task.ContinueWith(t =>
        {
            if (t.IsFaulted) source.TrySetException(t.Exception.InnerExceptions);
            else if (t.IsCanceled) source.TrySetCanceled();
            else source.TrySetResult(true);
            callback?.Invoke(source.Task);
        }, TaskScheduler.Default);
        return source.Task;
    }

    public static IAsyncResult Begin<T>(AsyncCallback callback, object state, Task<T> task)
    {
        var source = new TaskCompletionSource<T>(state);
        task.ContinueWith(t =>
        {
            if (t.IsFaulted) source.TrySetException(t.Exception.InnerExceptions);
            else if (t.IsCanceled) source.TrySetCanceled();
            else source.TrySetResult(t.Result);
            callback?.Invoke(source.Task);
        }, TaskScheduler.Default);
        return source.Task;
    }

    public static IAsyncResult ToAsyncResult(AsyncCallback callback, object state, Task task) => Begin(callback, state, task);

    public static void End(IAsyncResult asyncResult)
    {
        if (!(asyncResult is Task task)) throw new ArgumentException("The result was not returned by a Begin method of this object.", nameof(asyncResult));
        task.GetAwaiter().GetResult();
    }

    public static T End<T>(IAsyncResult asyncResult)
    {
        if (!(asyncResult is Task<T> task)) throw new ArgumentException("The result was not returned by a Begin method of this object.", nameof(asyncResult));
        return task.GetAwaiter().GetResult();
    }
}
