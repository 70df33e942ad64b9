using System;
using System.Threading;

/// <summary>
/// A thread-safe reference count for an owner; when the count drops to zero a disposable owner is
/// disposed.
/// </summary>
internal sealed class OperationCounter<T> where T : class
{
    private readonly T owner;
    private int count;

    public OperationCounter(int initialCount, T owner)
    {
        count = initialCount;
        this.owner = owner;
    }

    public int Value => Volatile.Read(ref count);

    public int Increment() => Interlocked.Increment(ref count);

    public int Decrement()
    {
        int remaining = Interlocked.Decrement(ref count);
        if (remaining == 0) (owner as IDisposable)?.Dispose();
        return remaining;
    }
}
