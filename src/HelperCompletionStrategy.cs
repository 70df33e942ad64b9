/*
 * Strategy used when RunContinuationsAsync is false. Each operation is handed to a
 * CompletionHelper method, with the source passed first and the value second. Whether a call
 * throws or returns false on an already-completed task depends on those helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

	class HelperCompletionStrategy<T> : ICompletionSource<T>
    {
        /// <summary>
        /// One shared instance per T, exposed through Instance and cached by
        /// StrategySelector&lt;T&gt;.
        /// </summary>
        private static ICompletionSource<T> instance = new HelperCompletionStrategy<T>();

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static ICompletionSource<T> Instance { get { return HelperCompletionStrategy<T>.instance; } }
		
        /// <summary>
        /// Arguments are swapped relative to the interface: CompletionHelper takes the source
        /// first.
        /// </summary>
        public bool TryComplete(T result, TaskCompletionSource<T> source)
        {
			return CompletionHelper.scv(source, result);
		}

        public void Complete(T result, TaskCompletionSource<T> source)
        {
			CompletionHelper.scw(source, result);
        }
		
        /// <summary>
        /// The Try variants return the helper's bool unchanged, so CompletionSource's observe step
        /// depends on it.
        /// </summary>
        public bool TryFailMany(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source)
        {
            return CompletionHelper.scz(source, exceptions);
        }
		
        public bool TryFail(Exception exception, TaskCompletionSource<T> source)
        {
			return CompletionHelper.scx(source, exception);
        }
		
        public void FailMany(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source)
        {
			CompletionHelper.sda(source, exceptions);
		}
		
        public void Fail(Exception exception, TaskCompletionSource<T> source)
        {
			CompletionHelper.scy(source, exception);
        }

        public void Cancel(TaskCompletionSource<T> source)
        {
            CompletionHelper.sdc(source);
        }

        public bool TryCancel(TaskCompletionSource<T> source)
        {
            return CompletionHelper.sdb(source);
        }

    }
