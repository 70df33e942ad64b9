/*
 * Stores stream content in equal-size chunks allocated on demand. A position maps to chunk
 * position / chunkSize at offset position % chunkSize. Read and Write share one position, and
 * length marks the end of the data. Every byte past length in an allocated chunk is kept zero, so
 * growing the stream or writing past the end exposes only zeros. Chunks are never released, even
 * when the stream shrinks. The chunk walkers always start at the first chunk and stop at length,
 * ignoring position, so they can be repeated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// A growable in-memory stream kept as a list of fixed-size chunks. Its content can be handed
/// out chunk by chunk any number of times, so a buffered request body can be sent again.
/// </summary>
internal class MemoryBuffer : Stream, IBufferDispatcher<byte>
{
    private const int DefaultChunkSize = 4096;

    private readonly int chunkSize;
    private readonly List<byte[]> chunks = new List<byte[]>();
    private long length;
    private long position;

    public MemoryBuffer()
        : this(DefaultChunkSize)
    {
    }

    public MemoryBuffer(int chunkSize)
    {
        // Zero would make every position-to-chunk division fail, so only positive sizes are
        // accepted.
        if (chunkSize <= 0) throw new ArgumentOutOfRangeException(nameof(chunkSize));
        this.chunkSize = chunkSize;
    }

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => true;

    public override long Length => length;

    public override long Position
    {
        get => position;
        // Any non-negative value is accepted, even past Length. A later Read there returns 0, and
        // a later Write zero-fills the gap.
        set
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            position = value;
        }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        // SeekOrigin.End counts from length. For example, Seek(-10, End) on 100 bytes gives
        // position 90.
        long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : length + offset;
        if (target < 0) throw new IOException("Seek before the start of the buffer.");
        position = target;
        return position;
    }

    public override void SetLength(long value)
    {
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
        // Growing only allocates chunks, since fresh chunks are already zero. Shrinking zeroes the
        // cut tail so it reads as zero if the length grows again.
        EnsureChunks(value);
        if (value < length) Clear(value, length - value);
        length = value;
        // Pulls position back inside the data after a shrink.
        if (position > length) position = length;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ValidateArguments(buffer, offset, count);
        int total = 0;
        while (count > 0 && position < length)
        {
            // Example with chunkSize 4096, position 5000, count 10000 and length 9000. The first
            // pass gives index 1, start 904 and n = min(10000, 3192, 4000) = 3192. The second
            // pass, at position 8192, gives index 2, start 0 and n = 808. The method returns 4000.
            int index = (int)(position / chunkSize);
            int start = (int)(position % chunkSize);
            int n = (int)Math.Min(Math.Min(count, chunkSize - start), length - position);
            Buffer.BlockCopy(chunks[index], start, buffer, offset, n);
            position += n;
            offset += n;
            count -= n;
            total += n;
        }
        return total;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ValidateArguments(buffer, offset, count);
        long end = position + count;
        // Chunks must exist both for the bytes written and for the gap that Clear zeroes on the
        // next line, so this comes first.
        EnsureChunks(end);
        // A write after seeking past the end zero-fills the bytes between the old length and
        // position.
        if (position > length) Clear(length, position - length);
        while (count > 0)
        {
            int index = (int)(position / chunkSize);
            int start = (int)(position % chunkSize);
            int n = Math.Min(count, chunkSize - start);
            Buffer.BlockCopy(buffer, offset, chunks[index], start, n);
            position += n;
            offset += n;
            count -= n;
        }
        // An overwrite inside the existing data leaves length unchanged.
        if (position > length) length = position;
    }

    /// <summary>
    /// Passes each chunk and the number of bytes used in it, in order.
    /// </summary>
    public void ForEachChunk(Action<byte[], int> action)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        long remaining = length;
        // Counts down from length, so chunks kept after a shrink are not visited. For example,
        // length 10000 with chunkSize 4096 passes 4096, 4096 and 1808.
        for (int i = 0; remaining > 0; i++)
        {
            int n = (int)Math.Min(chunkSize, remaining);
            action(chunks[i], n);
            remaining -= n;
        }
    }

    /// <summary>
    /// Passes each chunk, the number of bytes used in it and the state to the callback, one after
    /// the other.
    /// </summary>
    public async Task WriteToAsync(Func<byte[], int, object, Task> callback, object state)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        long remaining = length;
        for (int i = 0; remaining > 0; i++)
        {
            int n = (int)Math.Min(chunkSize, remaining);
            // Each callback is awaited before the next chunk is passed. The chunk arrays are
            // handed over directly, so a Write during the walk changes what the callback sees.
            await callback(chunks[i], n, state).ConfigureAwait(false);
            remaining -= n;
        }
    }

    public void ReadSegments(Action<ArraySegment<byte>> action)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        ForEachChunk((chunk, n) => action(new ArraySegment<byte>(chunk, 0, n)));
    }

    public async Task ReadSegmentsAsync(Func<ArraySegment<byte>, object, Task> callback, object state)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        long remaining = length;
        for (int i = 0; remaining > 0; i++)
        {
            int n = (int)Math.Min(chunkSize, remaining);
            // Same walk as WriteToAsync, with each chunk wrapped as a segment of its used bytes.
            await callback(new ArraySegment<byte>(chunks[i], 0, n), state).ConfigureAwait(false);
            remaining -= n;
        }
    }

    /// <summary>
    /// Adds whole chunks until capacity reaches size. For example, size 5000 with chunkSize 4096
    /// needs two chunks.
    /// </summary>
    private void EnsureChunks(long size)
    {
        while ((long)chunks.Count * chunkSize < size) chunks.Add(new byte[chunkSize]);
    }

    /// <summary>
    /// Zeroes a range, so bytes beyond a former end never reappear.
    /// </summary>
    private void Clear(long from, long count)
    {
        while (count > 0)
        {
            int index = (int)(from / chunkSize);
            int start = (int)(from % chunkSize);
            // Clears at most to the end of the current chunk, so a range that spans chunks is
            // handled piece by piece.
            int n = (int)Math.Min(count, chunkSize - start);
            Array.Clear(chunks[index], start, n);
            from += n;
            count -= n;
        }
    }

    private static void ValidateArguments(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        // Comparing offset with buffer.Length - count avoids the overflow that offset + count
        // could cause.
        if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));
    }
}
