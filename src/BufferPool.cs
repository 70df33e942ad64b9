using System.Buffers;

/// <summary>
/// A shared pool of arrays; a rented array may be longer than asked for.
/// </summary>
internal sealed class BufferPool<T>
{
    public static readonly BufferPool<T> Shared = new BufferPool<T>(ArrayPool<T>.Shared);

    private readonly ArrayPool<T> pool;

    private BufferPool(ArrayPool<T> pool)
    {
        this.pool = pool;
    }

    public T[] Rent(int minimumLength) => pool.Rent(minimumLength);

    /// <summary>
    /// Gives the array back; <paramref name="clearArray"/> wipes it first.
    /// </summary>
    public void Return(T[] array, bool clearArray) => pool.Return(array, clearArray);
}
