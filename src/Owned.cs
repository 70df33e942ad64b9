using System;
using System.Threading;

/// <summary>
/// Creates owned values.
/// </summary>
internal static class Owned
{
    /// <summary>
    /// Owns a range of a pooled array; disposing gives the array back to the pool.
    /// </summary>
    public static IOwned<ArraySegment<T>> FromArray<T>(T[] array, int offset, int count, BufferPool<T> pool)
    {
        if (array == null) throw new ArgumentNullException(nameof(array));
        if (pool == null) throw new ArgumentNullException(nameof(pool));
        return new PooledArray<T>(new ArraySegment<T>(array, offset, count), pool);
    }

    private sealed class PooledArray<T> : IOwned<ArraySegment<T>>
    {
        private readonly ArraySegment<T> value;
        private BufferPool<T> pool;

        public PooledArray(ArraySegment<T> value, BufferPool<T> pool)
        {
            this.value = value;
            this.pool = pool;
        }

        public ArraySegment<T> Value
        {
            get
            {
                if (Volatile.Read(ref pool) == null) throw new ObjectDisposedException(GetType().Name);
                return value;
            }
        }

        public void Dispose()
        {
            // Only the first Dispose gives the array back.
            Interlocked.Exchange(ref pool, null)?.Return(value.Array, false);
        }
    }
}
