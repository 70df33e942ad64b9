using System;

/// <summary>
/// Storage rented from an allocator: the usable span and, when the span lies on an array, that array.
/// </summary>
internal readonly ref struct ArrayStorage<T>
{
    public ArrayStorage(Span<T> span, T[] array)
    {
        Span = span;
        Array = array;
    }

    public Span<T> Span { get; }

    public T[] Array { get; }

    public T[] Storage => Array;
}
