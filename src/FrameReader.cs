using System;
using System.Threading.Tasks;


/// <summary>
/// Reads newline-terminated frames from a stream reader using an internal receive buffer.
/// </summary>
internal class FrameReader
{

    //-------------------------------------------------------------------------
    // Non-public data members
    //-------------------------------------------------------------------------

    readonly IStreamReader _receiver;
    readonly ReceiveBuffer _buffer;


    //-------------------------------------------------------------------------
    // Public data members
    //-------------------------------------------------------------------------

    /// <summary>
    /// The receive buffer used by this reader.
    /// </summary>
    public ReceiveBuffer Buffer => _buffer;

    /// <summary>
    /// Creates a new instance of <see cref="FrameReader"/> object.
    /// </summary>
    /// <param name="receiver">The reader from which data is received.</param>
    /// <param name="bufferSize">Size of the receive buffer.</param>
    public FrameReader(IStreamReader receiver, int bufferSize)
    {
        if (receiver == null)
            throw new ArgumentNullException("receiver");

        _receiver = receiver;
        _buffer = new ReceiveBuffer(bufferSize);
    }


    //-------------------------------------------------------------------------
    // Public methods
    //-------------------------------------------------------------------------

    /// <summary>
    /// Reads the next frame. A frame ends with a newline; if the buffer is full or
    /// the stream ends before a newline is found, the pending data is returned instead.
    /// </summary>
    /// <returns>A task that resolves with the kind of the frame and its data.</returns>
    public async Task<(FrameKind, ArraySegment<byte>)> ReadFrameAsync()
    {
        int frameStart = _buffer.ReadIndex;
        int dataEnd = _buffer.WriteIndex;
        int scanPos = frameStart;

        while (true)
        {
            if (scanPos == dataEnd)
            {
                // Compaction runs only when unread data does not start at the front and less than
                // half the capacity is free, so small frames do not trigger a copy on every read.
                // Afterwards the unread data starts at zero and all of it has already been
                // scanned, so scanning resumes at its end.
                if (frameStart > 0 && _buffer.FreeSpace < _buffer.Capacity / 2)
                {
                    _buffer.Compact();
                    frameStart = 0;
                    scanPos = _buffer.Length;
                }

                // With no free space and no newline found, waiting for more data could never
                // finish, so the pending bytes are returned as they stand.
                if (_buffer.FreeSpace == 0)
                    return (FrameKind.BufferFull, SegmentExtensions.Slice(_buffer.Buffer, frameStart, _buffer.WriteIndex));

                int read = await FillBufferAsync().ConfigureAwait(false);
                if (read <= 0)
                    return (FrameKind.EndOfStream, SegmentExtensions.Slice(_buffer.Buffer, frameStart, _buffer.WriteIndex - frameStart));

                dataEnd = _buffer.WriteIndex;
            }

            // Only bytes not yet checked are searched, so each byte is scanned once across
            // repeated fills.
            int newline = Array.IndexOf(_buffer.Buffer, (byte)10, scanPos, dataEnd - scanPos);
            if (newline < 0)
            {
                // The whole range is known to hold no newline, so the next pass reads more data
                // before searching again.
                scanPos = dataEnd;
                continue;
            }

            // The frame includes its newline byte.
            scanPos = newline + 1;
            int frameLength = scanPos - frameStart;
            // The frame is marked as consumed before its bytes are returned. The returned segment
            // still points into the shared array, so the caller must finish with it before the
            // next read can compact or overwrite that space.
            _buffer.Discard(frameLength);
            return (FrameKind.Line, SegmentExtensions.Slice(_buffer.Buffer, frameStart, frameLength));
        }
    }

    /// <summary>
    /// Receives more data into the free space of the buffer.
    /// </summary>
    /// <returns>A task that resolves with the number of bytes received, or 0 if the buffer is full.</returns>
    public async Task<int> FillBufferAsync()
    {
        if (_buffer.FreeSpace == 0)
            return 0;

        // Received bytes count as data only after Commit. A zero or negative result leaves the
        // buffer unchanged.
        int read = await _receiver.ReadAsync(_buffer.GetReadableSegment()).ConfigureAwait(false);
        if (read > 0)
            _buffer.Commit(read);

        return read;
    }

    /// <summary>
    /// Reads data directly from the underlying reader.
    /// </summary>
    /// <param name="segment">The segment to read into.</param>
    /// <returns>A task that resolves with the number of bytes read.</returns>
    public Task<int> ReadAsync(ArraySegment<byte> segment)
    {
        return _receiver.ReadAsync(segment);
    }

    /// <summary>
    /// Returns the bytes of the given segment to the buffer as unread.
    /// </summary>
    /// <param name="segment">The segment whose length is returned.</param>
    public void Advance(ArraySegment<byte> segment)
    {
        _buffer.Unread(segment.Count);
    }
}
