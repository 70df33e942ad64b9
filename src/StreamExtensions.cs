using System;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Stream extension methods.
/// </summary>
internal static class StreamExtensions
{
    /// <summary>
    /// Message used when a stream is not readable.
    /// </summary>
    public const string NotReadableMessage = "Stream is not readable.";

    /// <summary>
    /// Writes a byte array.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    public static void WriteAll(this Stream stream, byte[] buffer)
    {
        stream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Reads exactly the specified number of bytes.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="index">The index.</param>
    /// <param name="count">The count.</param>
    /// <exception cref="InvalidOperationException">Not enough data within the stream.</exception>
    public static void ReadExactly(this Stream stream, byte[] buffer, int index, int count)
    {
        long rest = 0;
        LittleEndianCodec.ReadExactlyTracked(stream, buffer, index, count, ref rest);
    }

    /// <summary>
    /// Hands stream data to a callback in chunks of at most chunkSize bytes, stopping at the first
    /// zero-byte read.
    /// </summary>
    private class StreamSegmentReader : IBufferDispatcher<byte>, IBufferConsumer<byte>
    {
        private readonly Stream stream;
        private readonly int chunkSize;

        public StreamSegmentReader(Stream stream, int chunkSize)
        {
            this.stream = stream;
            this.chunkSize = chunkSize;
        }

        public void ReadSegments(Action<ArraySegment<byte>> action)
        {
            var buffer = new byte[chunkSize];
            var endOfStream = false;

            do
            {
                var count = chunkSize;
                var position = 0;
                var totalRead = 0;

                // Keeps reading until the chunk is full, so every segment except the last is
                // exactly chunkSize bytes long.
                while (count > 0)
                {
                    var read = stream.Read(buffer, position, count);
                    if (read == 0)
                    {
                        endOfStream = true;
                        break;
                    }

                    position += read;
                    count -= read;
                    totalRead += read;
                }

                // An empty stream, or one ending exactly on a chunk boundary, gives no empty
                // segment to the callback.
                if (totalRead > 0)
                {
                    // The same buffer is reused for every chunk, so the callback must copy any
                    // data it keeps past its return.
                    action(new ArraySegment<byte>(buffer, 0, totalRead));
                }

            }
            while (!endOfStream);
        }

        public async Task ReadSegmentsAsync(Func<ArraySegment<byte>, object?, Task> action, object? state)
        {
            // A rented array may be larger than chunkSize, but reads are capped at chunkSize, so
            // segments never grow larger.
            var buffer = BufferPool<byte>.Shared.Rent(chunkSize);

            try
            {
                var endOfStream = false;

                do
                {
                    var count = chunkSize;
                    var position = 0;
                    var totalRead = 0;

                    while (count > 0)
                    {
                        var read = await stream.ReadAsync(buffer, position, count).ConfigureAwait(false);
                        if (read == 0)
                        {
                            endOfStream = true;
                            break;
                        }

                        position += read;
                        count -= read;
                        totalRead += read;
                    }

                    if (totalRead > 0)
                    {
                        // The segment points into the pooled array, which is cleared and returned
                        // when the loop ends, so it must not be kept after the awaited callback
                        // completes.
                        await action(new ArraySegment<byte>(buffer, 0, totalRead), state).ConfigureAwait(false);
                    }

                }
                while (!endOfStream);
            }
            finally
            {
                BufferPool<byte>.Shared.Return(buffer, true);
            }
        }
    }

    /// <summary>
    /// Provides a chunked reader over a stream.
    /// </summary>
    /// <param name="stream">The stream to provide data for the reader.</param>
    /// <param name="chunkSize">Number of bytes read and provided with each step.</param>
    /// <returns></returns>
    /// <exception cref="NotSupportedException"></exception>
    /// <exception cref="NullReferenceException"></exception>
    public static IBufferConsumer<byte> ToSegmentReader(this Stream stream, int chunkSize)
    {
        // Throws NullReferenceException rather than ArgumentNullException, which callers catching
        // by type should expect.
        if (stream == null) throw new NullReferenceException(nameof(stream));
        if (!stream.CanRead) throw new NotSupportedException(NotReadableMessage);

        // A stream that already implements the consumer interface is returned as it is, and
        // chunkSize is then ignored.
        return stream as IBufferConsumer<byte> ?? new StreamSegmentReader(stream, chunkSize);
    }

    /// <summary>
    /// Provides a chunked reader over a stream that also supports asynchronous reading.
    /// </summary>
    /// <param name="stream">The stream to provide data for the reader.</param>
    /// <param name="chunkSize">Number of bytes read and provided with each step.</param>
    /// <returns></returns>
    /// <exception cref="NotSupportedException"></exception>
    /// <exception cref="NullReferenceException"></exception>
    public static IBufferConsumer<byte> ToReader(this Stream stream, int chunkSize)
    {
        if (stream == null) throw new NullReferenceException(nameof(stream));
        if (!stream.CanRead) throw new NotSupportedException(NotReadableMessage);

        // Here the check is for the dispatcher interface, so a stream implementing only the
        // consumer interface still gets wrapped.
        IBufferDispatcher<byte> reader = stream as IBufferDispatcher<byte> ?? new StreamSegmentReader(stream, chunkSize);
        return reader;
    }
}
