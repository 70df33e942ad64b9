/*
 * Starts delegates, and continuations over groups of tasks, on the thread pool through
 * TaskScheduler.Default. The short overloads supply CancellationToken.None and no options. The
 * WithOptions and Core methods check their arguments for null before anything is scheduled.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

[DebuggerStepThrough]
internal static class TaskFactoryExtensions
{
	public static Task<T> StartFunc<T>(
		this TaskFactory factory,
		Func<T> function ) => factory.StartFuncWithOptions( function, CancellationToken.None, TaskCreationOptions.None );

	public static Task<T> StartFuncWithOptions<T>(
		this TaskFactory taskFactory,
		Func<T> func,
		CancellationToken cancellationToken,
		TaskCreationOptions creationOptions )
	{
		if (taskFactory == null) throw new ArgumentNullException( nameof( taskFactory ) );
		if (func == null) throw new ArgumentNullException( nameof( func ) );

		// Runs func on the thread pool through TaskScheduler.Default; if cancellationToken is
		// already canceled, the task ends canceled and func never runs.
		return Task.Factory.StartNew(
			func,
			cancellationToken,
			creationOptions,
			TaskScheduler.Default );
	}

	public static Task StartAction(
		this TaskFactory factory,
		Action action ) => factory.StartActionWithOptions( action, CancellationToken.None, TaskCreationOptions.None );

	public static Task StartActionWithOptions(
		this TaskFactory factory,
		Action action,
		CancellationToken cancellationToken,
		TaskCreationOptions creationOptions )
	{
		if (action == default ) throw new ArgumentNullException( nameof( action ) );

		// Same scheduling as StartFuncWithOptions, for a delegate that returns no value.
		return Task.Factory.StartNew(
			action,
			cancellationToken,
			creationOptions,
			TaskScheduler.Default );
	}

	/// <summary>
	/// Runs action once every task in tasks has finished, whatever its outcome, and passes it the
	/// same array.
	/// </summary>
	public static Task ContinueWhenAllTasks( this TaskFactory factory, Task[] tasks, Action<Task[]> action ) => factory.ContinueWhenAllCore( tasks, action, CancellationToken.None, TaskContinuationOptions.None );

	private static Task ContinueWhenAllCore( this TaskFactory factory, Task[] tasks, Action<Task[]> action, CancellationToken cancellationToken, TaskContinuationOptions creationOptions )
	{
		if (tasks == default ) throw new ArgumentNullException( nameof( tasks ) );  if (action == default ) throw new ArgumentNullException( nameof( action ) );

		// After the null checks, ContinueWhenAll still rejects an empty array, or one that
		// contains null, with an ArgumentException.
		return factory.ContinueWhenAll(
			tasks,
			action,
			cancellationToken,
			creationOptions,
			TaskScheduler.Default );
	}
}
