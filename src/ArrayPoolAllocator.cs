/// <summary>
/// Implements <see cref="IAllocator{T}"/> in terms of <see cref="System.Buffers.ArrayPool{T}"/>.
/// </summary>
/// <typeparam name="T">The type of array items.</typeparam>
internal struct ArrayPoolAllocator<T> : IAllocator<T>
{
	public ArrayStorage<T> Rent(int required)
	{
		// The shared pool may return an array longer than required, so callers must track the
		// length they asked for.
		T[] array = System.Buffers.ArrayPool<T>.Shared.Rent(required);
		return new ArrayStorage<T>(array, array);
	}

	public void Return(ArrayStorage<T> buffer)
	{
		// The clearArray flag wipes the contents before the array goes back to the shared pool, so
		// later renters never see old data.
		System.Buffers.ArrayPool<T>.Shared.Return(buffer.Storage, true);
	}
}

/// <summary>
/// Implements <see cref="IArrayAllocator{T}"/> in terms of <see cref="BufferPool{T}"/>.
/// </summary>
/// <typeparam name="T">The type of array items.</typeparam>
internal struct ManagedArrayAllocator<T> : IArrayAllocator<T>
{
	public BlockHandle<T> Rent(int required)
	{
		T[] array = BufferPool<T>.Shared.Rent(required);
		// The same array fills both handle fields, as in ArrayPoolAllocator.
		return new BlockHandle<T>(array, array);
	}

	public void Return(BlockHandle<T> buffer)
	{
		BufferPool<T>.Shared.Return(buffer.Storage, true);
	}
}
