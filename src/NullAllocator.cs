using static System.Runtime.CompilerServices.MethodImplOptions;

using System;

/// <summary>Allocator which does not preallocate any storage and throws exceptions on any allocator method.</summary>
/// <remarks>
/// <para>
/// Defines an allocator which does nothing until replaced by another memory allocator type.
/// When using this allocator, storage occupies no space and no bytes are used for allocations.
/// Any invocation to a method defined in the <see cref="IAllocator{T}"/> interface will result in an exception of type <see cref="InvalidOperationException"/>.
/// </para>
/// </remarks>
/// <threadsafety static="true" instance="false"/>
internal struct NullAllocator<T> : IAllocator<T>
{
    #region data

    /// <summary>
    /// This message is shared by both allocators; the text names neither struct.
    /// </summary>
    public const string PlaceholderMessage = "NullStorageAllocator is a 'placeholder' allocator and cannot allocate/deallocate memory.";

    #endregion

    #region methods

    // The following methods describe the Allocator interface and throw InvalidOperationException

    /// <summary>Always throws an exception of type <see cref="InvalidOperationException"/>.</summary>
    public ArrayStorage<T> Rent(int size)
    {
        // It throws on every call, even a size of zero, so any use of this default allocator is
        // caught early.
        throw new InvalidOperationException(PlaceholderMessage);
    }

    /// <summary>Always throws an exception of type <see cref="InvalidOperationException"/>.</summary>
    public void Return(ArrayStorage<T> storage)
    {
        // Return throws as well, so storage rented from another allocator cannot be handed back
        // here.
        throw new InvalidOperationException(PlaceholderMessage);
    }

    #endregion
}

/// <summary>Allocator which does not preallocate any storage and throws exceptions on any allocator method.</summary>
/// <remarks>
/// <para>
/// Defines an allocator which does nothing until replaced by another memory allocator type.
/// When using this allocator, storage occupies no space and no bytes are used for allocations.
/// Any invocation to a method defined in the <see cref="IArrayAllocator{T}"/> interface will result in an exception of type <see cref="InvalidOperationException"/>.
/// </para>
/// </remarks>
/// <threadsafety static="true" instance="false"/>
internal struct NullBlockAllocator<T> : IArrayAllocator<T>
{
    #region data

    /// <summary>
    /// This is the same message text as NullAllocator, so the exception alone does not show which
    /// allocator threw.
    /// </summary>
    public const string PlaceholderMessage = "NullStorageAllocator is a 'placeholder' allocator and cannot allocate/deallocate memory.";

    #endregion

    #region methods

    // The following methods describe the Allocator interface and throw InvalidOperationException

    /// <summary>Always throws an exception of type <see cref="InvalidOperationException"/>.</summary>
    public BlockHandle<T> Rent(int size)
    {
        // Rent fails for every size, so no BlockHandle ever comes from this type.
        throw new InvalidOperationException(PlaceholderMessage);
    }

    /// <summary>Always throws an exception of type <see cref="InvalidOperationException"/>.</summary>
    public void Return(BlockHandle<T> block)
    {
        throw new InvalidOperationException(PlaceholderMessage);
    }

    #endregion
}
