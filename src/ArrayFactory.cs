using System;

/// <summary>
/// Helpers that build or wipe array views.
/// </summary>
internal static class ArrayFactory
{
    /// <summary>
    /// A new array holding the items of <paramref name="first"/> followed by those of <paramref name="second"/>.
    /// </summary>
    public static ByteSegment<T> Concat<T>(ByteSegment<T> first, ByteSegment<T> second)
    {
        T[] result = new T[first.Count + second.Count];
        if (first.Count != 0) Array.Copy(first.Array, first.Offset, result, 0, first.Count);
        if (second.Count != 0) Array.Copy(second.Array, second.Offset, result, first.Count, second.Count);
        return new ByteSegment<T>(result);
    }

    /// <summary>
    /// Sets every item of the view to its default value.
    /// </summary>
    public static void Clear<T>(ByteSegment<T> segment)
    {
        if (segment.Count != 0) Array.Clear(segment.Array, segment.Offset, segment.Count);
    }

    public static void niu<T>(ByteSegment<T> segment) => Clear(segment);

    /// <summary>
    /// Clears the view and gives it back for reuse.
    /// </summary>
    public static ByteSegment<T> Reset<T>(ByteSegment<T> segment)
    {
        Clear(segment);
        return segment;
    }
}
