using System.Threading;

/// <summary>
/// A reference-counted pooled object: when the last reference is released, OnReturn runs so the
/// owner can go back to its pool.
/// </summary>
internal abstract class Poolable
{
    private int referenceCount;

    protected Poolable(int referenceCount)
    {
        this.referenceCount = referenceCount;
    }

    protected abstract void OnReturn();

    /// <summary>
    /// Adds a reference and gives the new count.
    /// </summary>
    protected int Acquire() => Interlocked.Increment(ref referenceCount);

    /// <summary>
    /// Drops a reference and gives the new count; reaching zero runs OnReturn.
    /// </summary>
    protected int Release()
    {
        int remaining = Interlocked.Decrement(ref referenceCount);
        if (remaining == 0) OnReturn();
        return remaining;
    }

    protected int SetReferenceCount(int count)
    {
        Interlocked.Exchange(ref referenceCount, count);
        return count;
    }
}
