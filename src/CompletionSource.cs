/*
 * Wraps a TaskCompletionSource<T> and sends every set and try-set call through the
 * ICompletionSource<T> strategy that StrategySelector<T> picked for this T. The inner source is
 * built with TaskCreationOptions.RunContinuationsAsynchronously only when
 * FeatureFlags3.RunContinuationsAsync is true, which is the same flag that selects the direct
 * strategy. After a failure or cancel call, any exception on the task is passed to
 * ObserveException. Reset swaps in a fresh inner source, so a Task read before Reset is a
 * different object from one read after it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

	[System.Diagnostics.DebuggerStepThrough()]
	class CompletionSource<T> {
		/// <summary>
		/// Creates a new, uncompleted instance on each call.
		/// </summary>
		public static readonly Func<CompletionSource<T>> Factory = () => new CompletionSource<T>();
		TaskCompletionSource<T> completionSource;
		readonly ICompletionSource<T> strategy;
        public CompletionSource()
        {
            // The flag is read once at type initialisation, so every instance in the process makes
            // the same choice here.
            completionSource = FeatureFlags3.RunContinuationsAsync ? new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously) : new TaskCompletionSource<T>();
            // Cached per T, so all CompletionSource<T> of one T share one stateless strategy
            // object.
            strategy = StrategySelector<T>.Strategy;
        }
        public bool TrySetException(Exception exception)
        {
            var result = strategy.TryFail(exception, completionSource);
            // Task.Exception is null unless the task is faulted, so only a fault that this call
            // just recorded reaches ObserveException.
            if (result) { if (completionSource.Task.Exception != null) CompletionSource<T>.ObserveException(completionSource.Task.Exception); }
            return result;
        }
        public bool TrySetExceptions(IEnumerable<Exception> exceptions)
        {
            var result = strategy.TryFailMany(exceptions, completionSource);
            if (result) { if (completionSource.Task.Exception != null) CompletionSource<T>.ObserveException(completionSource.Task.Exception); }
            return result;
        }
        public void SetException(Exception exception)
        {
            // The non-Try variants leave the already-completed case to the strategy; under the
            // direct strategy they throw InvalidOperationException.
            strategy.Fail(exception, completionSource);
			if (completionSource.Task.Exception != null) CompletionSource<T>.ObserveException(completionSource.Task.Exception);
        }
        public void SetExceptions(IEnumerable<Exception> exceptions)
        {
            strategy.FailMany(exceptions, completionSource);
			if (completionSource.Task.Exception != null) CompletionSource<T>.ObserveException(completionSource.Task.Exception);
        }
        public bool TrySetResult(T result)
        {
            return strategy.TryComplete(result, completionSource);
        }
        public void SetResult(T result)
        {
            strategy.Complete(result, completionSource);
        }
        public void SetCanceled()
        {
            strategy.Cancel(completionSource);
			if (completionSource.Task.Exception != null) CompletionSource<T>.ObserveException(completionSource.Task.Exception);
        }
        public bool TrySetCanceled()
        {
            var result = strategy.TryCancel(completionSource);
            if (result) { if (completionSource.Task.Exception != null) CompletionSource<T>.ObserveException(completionSource.Task.Exception); }
            return result;
        }
        public Task<T> Task
        {
            get { return completionSource.Task; }
        }
        /// <summary>
        /// oyw, awo and awr only forward to Task, TrySetResult and TrySetCanceled.
        /// </summary>
        public Task<T> oyw => Task;
        public bool awo(T result) => TrySetResult(result);
        public bool awr() => TrySetCanceled();
        public void Reset()
        {
            // A task that is already complete keeps its outcome; only a pending one is cancelled,
            // so its awaiters finish instead of waiting forever.
            if (!completionSource.Task.IsCompleted)
            {
                completionSource.TrySetCanceled();
            }
            // Same options choice as the constructor, so a reset instance behaves like a new one.
            completionSource = FeatureFlags3.RunContinuationsAsync ? new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously) : new TaskCompletionSource<T>();
        }
        internal static void ObserveException(Exception exception)
        {
        }
    }
