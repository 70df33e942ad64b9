using System;
using System.Threading.Tasks;

/// <summary>
/// Exposes a task through the Begin/End (IAsyncResult) pattern.
/// </summary>
internal static class AsyncResultUtils
{
	/// <summary>
	/// Returns an IAsyncResult for the task that carries the given state; the callback runs once
	/// the task has completed.
	/// </summary>
	public static IAsyncResult Begin(AsyncCallback callback, object state, Task task) => Wrap(callback, state, task, t => null);

	/// <summary>
	/// Like Begin(callback, state, task); End&lt;T&gt; then gives the task's result.
	/// </summary>
	public static IAsyncResult Begin<T>(AsyncCallback callback, object state, Task<T> task) => Wrap(callback, state, task, t => ((Task<T>)t).Result);

	public static IAsyncResult ToAsyncResult(AsyncCallback callback, object state, Task task) => Begin(callback, state, task);

	/// <summary>
	/// Waits for the operation and rethrows its exception, if any, unwrapped.
	/// </summary>
	public static void End(IAsyncResult asyncResult) => EndCore(asyncResult);

	/// <summary>
	/// Waits for the operation and gives its result, rethrowing its exception, if any, unwrapped.
	/// </summary>
	public static T End<T>(IAsyncResult asyncResult) => (T)EndCore(asyncResult);

	private static IAsyncResult Wrap(AsyncCallback callback, object state, Task task, Func<Task, object> getResult)
	{
		if (task == null)
			throw new ArgumentNullException("task");

		var source = new TaskCompletionSource<object>(state);
		task.ContinueWith(t =>
		{
			if (t.IsFaulted)
				source.TrySetException(t.Exception.InnerExceptions);
			else if (t.IsCanceled)
				source.TrySetCanceled();
			else
				source.TrySetResult(getResult(t));

			if (callback != null)
				callback(source.Task);
		}, TaskScheduler.Default);
		return source.Task;
	}

	private static object EndCore(IAsyncResult asyncResult)
	{
		var task = asyncResult as Task<object>;
		if (task == null)
			throw new ArgumentException("Invalid async result.", "asyncResult");

		return task.GetAwaiter().GetResult();
	}
}
