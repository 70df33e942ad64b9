/*
 * Keeps items in an array rented from BufferPool<T>.Shared as a readable window starting at offset
 * and running Count items, with the space after it free for writing. Writers fill the free space
 * and Commit it; readers take the readable window and Consume from its front. Reading and writing
 * can also go through callbacks, which return how many items they consumed or wrote.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal class PooledBuffer<T> : IDisposable
{
	private T[] array;
	private int offset;
	private int length;

	public PooledBuffer(int capacity)
	{
		array = BufferPool<T>.Shared.Rent(capacity);
	}

	public int Count
	{
		get => length;
		private set => length = value;
	}

	public int Capacity
	{
		get => array.Length;
	}

	/// <summary>
	/// Counts of zero or less are ignored. With a 16-item array, offset 4 and Count 6, only 6 slots
	/// are free, so Commit(7) throws.
	/// </summary>
	public void Commit(int count)
	{
		if (count > 0)
		{
			if (count > array.Length - Count - offset)
			{
				throw new ArgumentOutOfRangeException();
			}

			Count += count;
		}
	}

	public void Reset()
	{
		Count = 0;
	}

	public void Consume(int length)
	{
		offset += length;
		Count -= length;
	}
	
	public void Dispose()
	{
		// Swapping in null means a repeated Dispose, or a Dispose after Detach, returns nothing to
		// the pool.
		var buffer = System.Threading.Interlocked.Exchange(ref array, null);
		if (buffer != null)
		{
			BufferPool<T>.Shared.Return(buffer, false);
		}
	}

	public IOwned<ArraySegment<T>> Detach()
	{
		// After this the returned owner holds the pooled array, so a later Dispose does nothing
		// here.
		var buffer = System.Threading.Interlocked.Exchange(ref array, null);
		if (buffer == null)
		{
			throw new ObjectDisposedException("array");
		}

		return Owned.FromArray(buffer, offset, Count, BufferPool<T>.Shared);
	}

	/// <summary>
	/// Compares against the whole array length, not the free space; the readable items move to
	/// index 0 of the new array.
	/// </summary>
	public void EnsureCapacity(int newSize)
	{
		if (newSize <= Capacity)
		{
			return;
		}

		var newArray = BufferPool<T>.Shared.Rent(newSize);
		Array.Copy(array, offset, newArray, 0, Count);
		BufferPool<T>.Shared.Return(array, false);
		offset = 0;
		array = newArray;
	}

	public ArraySegment<T> GetReadableSegment()
	{
		return new ArraySegment<T>(array, offset, Count);
	}

	public ArraySegment<T> PeekReadable(int length)
	{
		if (length > Count)
		{
			throw new ArgumentOutOfRangeException(nameof(length), "Not enough items in the buffer");
		}

		return new ArraySegment<T>(array, offset, length);
	}

	public ByteSegment<T> PeekMemory(int length)
	{
		if (length > Count)
		{
			throw new ArgumentOutOfRangeException(nameof(length), "Not enough items in the buffer");
		}

		return new ByteSegment<T>(array, offset, length);
	}

	public ArraySegment<T> GetWritableSegment()
	{
		Defragment();
		var freeSpaceStart = offset + Count;
		return new ArraySegment<T>(array, freeSpaceStart, array.Length - freeSpaceStart);
	}

	/// <summary>
	/// The callback returns how many items it read, and that many are consumed.
	/// </summary>
	public int ReadWith(BufferCallbackSync<T> readCallback)
	{
		var availableSegment = GetReadableSegment();
		int result = readCallback(availableSegment);
		Consume(result);
		return result;
	}

	public async void ConsumeAsync(BufferCallbackAsync<T> readCallback)
	{
		var availableSegment = GetReadableSegment();
		int result = await readCallback(availableSegment).ConfigureAwait(false);
		Consume(result);
	}

	public int WriteWith(BufferCallbackSyncAlt<T> writeCallback)
	{
		var writeSegment = GetWritableSegment();
		int result = writeCallback(writeSegment);
		Commit(result);
		return result;
	}

	public async Task<int> WriteAsync(BufferCallbackAsyncAlt<T> writeCallback)
	{
		var writeSegment = GetWritableSegment();
		int result = await writeCallback(writeSegment).ConfigureAwait(false);
		Commit(result);
		return result;
	}

	/// <summary>
	/// With offset 4 and Count 6, items 4 to 9 move to 0 to 5, freeing the front for writing.
	/// </summary>
	private void Defragment()
	{
		if (offset <= 0)
		{
			return;
		}

		if (Count > 0)
		{
			Array.Copy(array, offset, array, 0, Count);
		}

		offset = 0;
	}
}
