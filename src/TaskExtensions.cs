/*
 * Provides blocking waits, continuation helpers and LINQ-style composition for tasks. The waiting
 * methods call Wait and pass the inner fault of an AggregateException to ExceptionHelper.xbb.
 * WaitUnwrapped and TryWait then require RanToCompletion through EnsureRanToCompletion. The
 * continuation helpers add DenyChildAttach and run on TaskScheduler.Default. Select and SelectMany
 * check their arguments before handing off to async bodies, and SelectManyWithProjection and Bind
 * are built on SelectMany.
 */
#pragma warning disable 1591, 1573, 1587

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using EventThreadingModel = System.Threading.Tasks.TaskContinuationOptions;

[DebuggerStepThrough]
internal static class TaskExtensions
{
	/// <summary>
	/// Blocks through WaitUnwrapped, so Result is read only after the task has passed the
	/// RanToCompletion check.
	/// </summary>
	public static T WaitForResult<T>( this Task<T> t ) { t.WaitUnwrapped() ; return t.Result; }

	/// <summary>
	/// On timeout it returns false and leaves result at default(T), for example 0 for int;
	/// otherwise it reads Result only after TryWait has confirmed completion.
	/// </summary>
	public static bool TryWaitForResult<T>( this Task<T> t, int timeoutMs, out T result ) { result = default ; if ( !t.TryWait( timeoutMs ) ) return false; result = t.Result; return true;}

	public static void WaitUnwrapped( this Task t )
	{
		try
		{
			t.Wait();
		}
		catch ( AggregateException ex )
		{
			// Falls back to the aggregate itself when it has no inner exception.
			ExceptionHelper.xbb( ex.InnerException ?? ex );
		}
		// Reached after a normal wait, or after xbb returns; a faulted or canceled task then ends
		// in an InvalidOperationException that names its status.
		t.EnsureRanToCompletion();
	}

	public static bool TryWait( this Task t, int timeoutMs )
	{
		try
		{
			// timeoutMs follows Task.Wait(int), where -1 waits without limit and 0 only checks;
			// false means the task is still running, and no status check is made in that case.
			if ( !t.Wait( timeoutMs ) ) return false;
		}
		catch ( AggregateException ex )
		{
			ExceptionHelper.xbb( ex.InnerException ?? ex );
		}
		// Because of this check, true means the task ran to completion.
		t.EnsureRanToCompletion();
		return true;
	}

	public static Task ContinueWithAction( this Task task, Action<Task> continuation )
	{
		if ( task == null ) throw new ArgumentNullException( "task" ); if ( continuation == null ) throw new ArgumentNullException( "continuation" );
		// Passes CancellationToken.None and no options of its own; the core method adds
		// DenyChildAttach.
		return ContinueWithCore( task, continuation, default , EventThreadingModel.None );
	}

	public static Task ContinueWithState( this Task task, Action<Task, object> continuation, object state )
	{
		if ( task == null ) throw new ArgumentNullException( "task" ); if ( continuation == null ) throw new ArgumentNullException( "continuation" );
		// Calls ContinueWith directly and sets DenyChildAttach and the default scheduler here;
		// state reaches the continuation as its second argument.
		return task.ContinueWith( continuation, state, default , EventThreadingModel.DenyChildAttach, TaskScheduler.Default );
	}

	public static Task<T> ContinueWithResult<T>( this Task task, Func<Task, T> continuation )
	{
		if ( task == null ) throw new ArgumentNullException( "task" ); if ( continuation == null ) throw new ArgumentNullException( "continuation" );
		return ContinueWithResultCore( task, continuation, default , EventThreadingModel.None );
	}

	public static Task<T> ContinueWithTaskResult<TResult, T>( this Task<TResult> task,
		Func<Task<TResult>, T> continuation )
	{
		if ( task == null ) throw new ArgumentNullException( "task" ); if ( continuation == null ) throw new ArgumentNullException( "continuation" );
		return ContinueWithTaskResultCore( task, continuation, default , EventThreadingModel.None );
	}

	/// <summary>
	/// Delegates to CompletedTasks.rqa; SelectManyWithProjection uses this to wrap a projected
	/// value as a task.
	/// </summary>
	public static Task<T> ToCompletedTask<T>( this T value ) => CompletedTasks.rqa( value );

	/// <summary>
	/// Returns the same instance unchanged.
	/// </summary>
	public static Task Identity( this Task task ) => task;

	public static void WaitRethrowFirst( this Task task )
	{
		try
		{
			task.Wait ();
		}
		catch (AggregateException ae)
		{
			// Unlike WaitUnwrapped, no status check follows, so if xbb returns, the method ends
			// normally.
			ExceptionHelper.xbb( ae.InnerExceptions.First() );
		}
	}

	public static bool WaitWithTimeout( this Task task, TimeSpan timeout )
	{
		try
		{
			// False means the timeout elapsed before the task finished.
			return task.Wait( timeout );
		}
		catch (AggregateException ae)
		{
			ExceptionHelper.xbb( ae.InnerExceptions.First() );
			return false;
		}
	}

	public static Task<TResult> Select<TSource, TResult>( this Task<TSource> sourceTask, Func<TSource, TResult> selectFunc )
	{
		// The checks sit outside the async method, so a null argument throws at the call instead
		// of being stored in the returned task.
		if (sourceTask == null) { throw new ArgumentNullException( "sourceTask" ); }
		if (selectFunc == null) { throw new ArgumentNullException( "selectFunc" ); }

		return SelectAsync( sourceTask, selectFunc );
	}

	public static async Task<TResult> SelectAsync<TSource, TResult>( this Task<TSource> sourceTask, Func<TSource, TResult> selectFunc )
	{
		// ConfigureAwait(false) lets the rest run without returning to the caller's
		// synchronization context.
		TSource result = await sourceTask.ConfigureAwait( false );
		return selectFunc( result );
	}

	public static Task<TResult> SelectMany<TSource, TResult>( this Task<TSource> sourceTask, Func<TSource, Task<TResult>> selectManyFunc )
	{
		if (sourceTask == null) { throw new ArgumentNullException( "sourceTask" ); }
		if (selectManyFunc == null) { throw new ArgumentNullException( "selectManyFunc" ); }

		return SelectManyAsync( sourceTask, selectManyFunc );
	}

	public static async Task<TResult> SelectManyAsync<TSource, TResult>( this Task<TSource> sourceTask, Func<TSource, Task<TResult>> selectManyFunc )
	{
		TSource result = await sourceTask.ConfigureAwait( false );
		// Also awaits the inner task, so the result is the inner value rather than a nested task,
		// and a fault from either task ends up in the returned task.
		return await selectManyFunc( result ).ConfigureAwait( false );
	}

	public static Task<TResult> SelectManyWithProjection<TSource, TInner, TResult>( this Task<TSource> sourceTask,
		Func<TSource, Task<TInner>> selectManyFunc, Func<TSource, TInner, TResult> projectionFunc )
	{
		if (sourceTask == null) { throw new ArgumentNullException( "sourceTask" ); }
		if (selectManyFunc == null) { throw new ArgumentNullException( "selectManyFunc" ); }
		if (projectionFunc == null) { throw new ArgumentNullException( "projectionFunc" ); }

		// For a source of 2 whose selectManyFunc yields "a", projectionFunc receives (2, "a"); the
		// closure keeps source so the projection can see both values.
		return sourceTask.SelectMany( source => selectManyFunc( source ).SelectMany( inner => projectionFunc( source, inner ).ToCompletedTask() ) );
	}

	public static Task<TResult> Bind<TSource, TResult>( this Task<TSource> sourceTask,
		Func<TSource, Task<TResult>> selectManyFunc ) => SelectMany( sourceTask, selectManyFunc );

	public static void ObserveExceptions( this Task task )
	{
		if (task == null) { throw new ArgumentNullException( "task" ); }

		// Reading Exception on a finished task marks its fault as observed, so no
		// unobserved-exception event is raised for it.
		if (task.IsCompleted)
		{
			_ = task.Exception;
			return;
		}

		// For a task that is still running, a continuation reads Exception once the task finishes.
		task.ContinueWithAction( t => { _ = t.Exception; } );
	}

	static Task ContinueWithCore( Task task, Action<Task> continuation, System.Threading.CancellationToken cancellationToken, EventThreadingModel continuationOptions )
	{
		// Added on top of the caller's options, so tasks started inside the continuation cannot
		// attach to it as children.
		continuationOptions |= EventThreadingModel.DenyChildAttach;
		// TaskScheduler.Default runs the continuation on the thread pool rather than on
		// TaskScheduler.Current.
		return task.ContinueWith(
			continuation,
			cancellationToken,
			continuationOptions,
			TaskScheduler.Default );
	}

	static Task<TResult> ContinueWithResultCore<TResult>( Task task,
		Func<Task, TResult> continuation,
		System.Threading.CancellationToken cancellationToken,
		EventThreadingModel continuationOptions )
	{
		continuationOptions |= EventThreadingModel.DenyChildAttach;
		return task.ContinueWith<TResult>(
			continuation,
			cancellationToken,
			continuationOptions,
			TaskScheduler.Default );
	}

	static Task<TResult> ContinueWithTaskResultCore<TFirst, TResult>( Task<TFirst> task,
		Func<Task<TFirst>, TResult> continuation,
		System.Threading.CancellationToken cancellationToken,
		EventThreadingModel continuationOptions )
	{
		continuationOptions |= EventThreadingModel.DenyChildAttach;
		return task.ContinueWith<TResult>(
			continuation,
			cancellationToken,
			continuationOptions,
			TaskScheduler.Default );
	}

	/// <summary>
	/// Shared by WaitUnwrapped and TryWait; only RanToCompletion passes, while Faulted and Canceled
	/// throw.
	/// </summary>
	static void EnsureRanToCompletion( this Task self )
	{
		if (self.Status != TaskStatus.RanToCompletion)
			throw new InvalidOperationException( "Unexpected task state: " + self.Status );
	}
}
