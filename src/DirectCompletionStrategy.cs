/*
 * Stateless strategy that forwards each ICompletionSource<T> operation directly to the matching
 * TaskCompletionSource<T> method. The Try methods return false when the task is already complete,
 * while the others throw InvalidOperationException. StrategySelector<T> chooses it when
 * RunContinuationsAsync is true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

	class DirectCompletionStrategy<T> : ICompletionSource<T> {
		/// <summary>
		/// One shared instance per T; the class has no instance fields, so sharing it is harmless.
		/// </summary>
		private static ICompletionSource<T> instance = new DirectCompletionStrategy<T>();
		public static ICompletionSource<T> Instance { get { return DirectCompletionStrategy<T>.instance; } }
        public bool TryComplete(T result, TaskCompletionSource<T> source) => source.TrySetResult(result);
        public void Complete(T result, TaskCompletionSource<T> source) => source.SetResult(result);
        /// <summary>
        /// TaskCompletionSource rejects an empty exception sequence with ArgumentException.
        /// </summary>
        public bool TryFailMany(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source) => source.TrySetException(exceptions);
        public bool TryFail(Exception exception, TaskCompletionSource<T> source) => source.TrySetException(exception);
        public void FailMany(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source) => source.SetException(exceptions);
        public void Fail(Exception exception, TaskCompletionSource<T> source) => source.SetException(exception);
        public bool TryCancel(TaskCompletionSource<T> source) => source.TrySetCanceled();
        public void Cancel(TaskCompletionSource<T> source) => source.SetCanceled();
    }
