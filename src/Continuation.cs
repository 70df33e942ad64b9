using System;
using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// A bounded pool of reusable items. Rent takes a pooled item or creates one; Return (or Run)
/// keeps the item for the next renter while the pool holds fewer than its maximum, else drops it.
/// </summary>
internal abstract class Continuation<T> : IDisposable
{
    private readonly ConcurrentBag<T> items = new ConcurrentBag<T>();
    private readonly int maxPoolSize;
    private int count;
    private bool disposed;

    protected Continuation(int maxPoolSize)
    {
        if (maxPoolSize < 0) throw new ArgumentOutOfRangeException(nameof(maxPoolSize));
        this.maxPoolSize = maxPoolSize;
    }

    protected abstract T CreateItem();

    protected virtual void OnItemTaken(T item)
    {
    }

    protected virtual void OnItemReturned(T item)
    {
    }

    public T Rent()
    {
        T item;
        if (items.TryTake(out item))
            Interlocked.Decrement(ref count);
        else
            item = CreateItem();
        OnItemTaken(item);
        return item;
    }

    public void Return(T item)
    {
        if (item == null) return;
        OnItemReturned(item);
        if (disposed) return;
        if (Interlocked.Increment(ref count) > maxPoolSize)
        {
            Interlocked.Decrement(ref count);
            return;
        }
        items.Add(item);
    }

    public T Get() => Rent();

    /// <summary>
    /// Hands the finished item back to the pool.
    /// </summary>
    public void Run(T item) => Return(item);

    public void Add(T item) => Return(item);

    public void Dispose()
    {
        disposed = true;
        while (items.TryTake(out _)) Interlocked.Decrement(ref count);
    }
}
