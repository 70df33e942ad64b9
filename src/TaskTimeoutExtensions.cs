using System;
using System.Threading.Tasks;

/// <summary>
/// Provides timeout extensions for tasks.
/// </summary>
internal static class TaskTimeoutExtensions
{
    /// <summary>
    /// Returns a task that completes when the <paramref name="task"/> completes or faults with
    /// a <see cref="TimeoutException"/> when the specified <paramref name="milliseconds"/> elapse first.
    /// </summary>
    /// <param name="task">The task to wait for.</param>
    /// <param name="milliseconds">The time span in milliseconds to wait for the task to complete, or -1 to wait indefinitely.</param>
    public static Task<T> WithTimeout<T>(this Task<T> task, int milliseconds)
    {
        // -1 is the only negative value allowed and means no timeout, matching Timeout.Infinite.
        if (milliseconds < -1)
            throw new ArgumentOutOfRangeException(nameof(milliseconds));

        // -1 ms builds TimeSpan.FromMilliseconds(-1), which WaitAsync treats as infinite.
        var timeout = new TimeSpan(0, 0, 0, 0, milliseconds);

        // On timeout the returned task faults with TimeoutException; the original task keeps
        // running and is not cancelled.
        return task.WaitAsync(timeout);
    }

    /// <summary>
    /// Returns a task that completes when the <paramref name="task"/> completes or faults with
    /// a <see cref="TimeoutException"/> when the specified <paramref name="milliseconds"/> elapse first.
    /// </summary>
    /// <param name="task">The task to wait for.</param>
    /// <param name="milliseconds">The time span in milliseconds to wait for the task to complete, or -1 to wait indefinitely.</param>
    public static Task WithTimeout2(this Task task, int milliseconds)
    {
        // Same rule as WithTimeout: below -1 is rejected, -1 waits indefinitely.
        if (milliseconds < -1)
            throw new ArgumentOutOfRangeException(nameof(milliseconds));

        var timeout = new TimeSpan(0, 0, 0, 0, milliseconds);

        // Only the waiting stops at the timeout; the underlying work continues.
        return task.WaitAsync(timeout);
    }
}
