using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Provides <see cref="LightList{T, TAllocator}"/> and <see cref="LightList2{T, TAllocator}"/> objects
/// pre-defined with the allocators that are used for the storage.
/// </summary>
internal static class CollectionFactory
{
    /// <summary>
    /// Creates an instance of a <see cref="LightList2{T, TAllocator}"/> backed by <see cref="ArrayPoolAllocator{T}"/>.
    /// </summary>
    /// <typeparam name="T">The type this list handles.</typeparam>
    /// <param name="capacity">The capacity of the list.</param>
    /// <returns>A specialized <see cref="LightList2{T, TAllocator}"/> object.</returns>
    public static LightList2<T, ArrayPoolAllocator<T>> CreateSet<T>(int capacity = 8) where T : IEquatable<T> =>
        new LightList2<T, ArrayPoolAllocator<T>>(capacity);

    /// <summary>
    /// Creates an instance of a <see cref="LightList2{T, TAllocator}"/> over shared storage.
    /// </summary>
    /// <typeparam name="T">The type this list handles.</typeparam>
    /// <param name="storage">The storage to use for this list.</param>
    /// <returns>A specialized <see cref="LightList2{T, TAllocator}"/> object.</returns>
    public static LightList2<T, NullAllocator<T>> CreateSetFrom<T>(
        ByteSegment<T> storage)
        where T : IEquatable<T> =>
        new LightList2<T, NullAllocator<T>>(
            storage,
            ByteKind.Shared);

    /// <summary>
    /// Creates an instance of a <see cref="LightList2{T, TAllocator}"/> over shared storage.
    /// </summary>
    /// <typeparam name="T">The type this list handles.</typeparam>
    /// <param name="storage">The storage to use for this list.</param>
    /// <returns>A specialized <see cref="LightList2{T, TAllocator}"/> object.</returns>
    public static LightList2<T, NullAllocator<T>> CreateSetFromSpan<T>(Span<T> storage)
        where T : IEquatable<T> =>
        new LightList2<T, NullAllocator<T>>(storage, ByteKind.Shared);

    /// <summary>
    /// Creates an instance of a <see cref="LightList{T, TAllocator}"/> backed by <see cref="ManagedArrayAllocator{T}"/>.
    /// </summary>
    /// <typeparam name="T">The type this list handles.</typeparam>
    /// <param name="capacity">The capacity of the list.</param>
    /// <returns>A specialized <see cref="LightList{T, TAllocator}"/> object.</returns>
    public static LightList<T, ManagedArrayAllocator<T>> CreateList<T>(int capacity = 8) =>
        new LightList<T, ManagedArrayAllocator<T>>(capacity);

    /// <summary>
    /// Creates an instance of a <see cref="LightList{T, TAllocator}"/> over shared storage.
    /// </summary>
    /// <typeparam name="T">The type this list handles.</typeparam>
    /// <param name="storage">The storage to use for this list.</param>
    /// <returns>A specialized <see cref="LightList{T, TAllocator}"/> object.</returns>
    public static LightList<T, NullBlockAllocator<T>> CreateListFrom<T>(
        ByteSegment<T> storage) =>
        new LightList<T, NullBlockAllocator<T>>(
            storage,
            ByteKind.Shared);
}
