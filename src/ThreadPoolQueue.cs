using System.Threading;

/// <summary>
/// Allows queueing work on the thread pool.
/// </summary>
internal class ThreadPoolQueue
{
	/// <summary>
	/// Queues a callback using the <see cref="ThreadPool"/>. Exceptions thrown by the callback are ignored.
	/// </summary>
	/// <param name="callback">Callback routine.</param>
	/// <param name="state">The state passed to the callback.</param>
	/// <returns><b>True</b> if the work item was successfully queued.</returns>
	public static bool QueueWithState(WaitCallback callback, object state)
	{
		// A throwing callback would otherwise end the process as an unhandled thread-pool
		// exception; here every exception is swallowed.
		return ThreadPool.QueueUserWorkItem(delegate
		{
			try
			{
				callback(state);
			}
			catch
			{
			}
		});
	}

	/// <summary>
	/// Queues a callback using the <see cref="ThreadPool"/>. Exceptions thrown by the callback are ignored.
	/// </summary>
	/// <param name="callback">Callback routine.</param>
	/// <returns><b>True</b> if the work item was successfully queued.</returns>
	public static bool QueueWork(WaitCallback callback)
	{
		// The callback receives null as its state.
		return QueueWithState(callback, null);
	}
}
