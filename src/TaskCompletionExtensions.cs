/*
 * Copies the outcome of an already finished task into a CompletionSource<T>. A fault passes on all
 * of its inner exceptions, a cancellation cancels the target, and success passes on the result, or
 * default(T) for a plain Task. Only Try methods are used, so a target that is already complete is
 * left as it is without throwing.
 */
using System;
using System.Threading.Tasks;

	static class TaskCompletionExtensions
    {
        public static void ForwardTaskResult<T, TResult>(this CompletionSource<T> source, Task<TResult> sourceTask) where TResult : T
        {
            if (source == null) throw new ArgumentNullException("source");
            if (sourceTask == null) throw new ArgumentNullException("sourceTask");
            // Requiring completion means the later Result read cannot block.
            if (sourceTask.IsCompleted == false) throw new ArgumentException("sourceTask");
            if (source.TryForwardFailure(sourceTask) == true) return;
            // Reached only after a successful run, so Result returns the value without throwing;
            // TResult : T makes the conversion implicit.
            source.TrySetResult(sourceTask.Result);
        }

        public static void ForwardTask<T>(this CompletionSource<T> source, Task sourceTask)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (sourceTask == null) throw new ArgumentNullException("sourceTask");
            if (sourceTask.IsCompleted == false) throw new ArgumentException("sourceTask");
            if (source.TryForwardFailure(sourceTask) == true) return;
            // A plain Task carries no value, so the target gets default(T), for example null or 0.
            source.TrySetResult(default(T));
        }

        static bool TryForwardFailure<T>(this CompletionSource<T> source, Task sourceTask)
        {
            if (sourceTask.IsFaulted)
            {
                // Passing InnerExceptions rather than the AggregateException itself avoids a
                // nested aggregate on the target task.
                source.TrySetExceptions(sourceTask.Exception.InnerExceptions);
                // Returns true even if the target was already complete and ignored the call, so
                // the success path is still skipped.
                return true;
            }
            if (sourceTask.IsCanceled)
            {
                source.TrySetCanceled();
                return true;
            }
            return false;
        }
    }
