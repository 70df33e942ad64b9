using System;
using System.Diagnostics;

/// <summary>
/// Stateful base for readers: cursor + data.
/// </summary>
internal abstract class SegmentReader
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SegmentReader"/> class.
    /// The indexes are positions within the underlying array of the segment.
    /// </summary>
    public SegmentReader(ArraySegment<byte> data)
    {
        _data = data;
        _index = data.Offset;
        // Both indexes are array positions, not segment positions, so Array![_index] reads
        // directly; for a segment at offset 10 of 5 bytes they start at 10 and 15.
        _endIndex = _index + data.Count;
    }

    /// <summary>
    /// Gets the segment of data being parsed.
    /// </summary>
    public ArraySegment<byte> Data => _data;

    /// <summary>
    /// Gets the byte at the current position if not at end; returns 0xFF otherwise.
    /// </summary>
    public byte Current
    {
        get
        {
            var p = _index;
            // 0xFF is returned past the end so callers can peek without a bounds check.
            if (p >= _endIndex)
                return 0xFF;
            return _data.Array![_index];
        }
    }

    /// <summary>
    /// Advances the reader by <paramref name="count"/> positions.
    /// </summary>
    protected void Advance(int count)
    {
        _index += count;
        // Clamping keeps _index within the segment, so an Advance beyond the data just leaves the
        // reader at its end.
        if (_index > _endIndex)
            _index = _endIndex;
    }

    /// <summary>
    /// Skips whitespace characters (spaces, tabs, CR/LF).
    /// </summary>
    protected void SkipWhitespace()
    {
        // Each byte is cast straight to char, so only single-byte whitespace such as space, tab,
        // CR and LF is skipped.
        while (_index < _endIndex && char.IsWhiteSpace((char)_data.Array![_index]))
        {
            _index++;
        }
    }

    /// <summary>
    /// Advances to the next occurrence of the expected value without skipping it.
    /// Returns false if the end of the data is reached first.
    /// </summary>
    protected bool TryConsume(byte expected)
    {
        while (_index < _endIndex)
        {
            var current = _data.Array![_index] == expected;
            // The match is left unconsumed so the caller can still see the delimiter.
            if (current)
                return true;
            else
                _index++;
        }

        return false;
    }

    /// <summary>
    /// Read to the 'until' character. Returns the read data; does not skip the until char.
    /// </summary>
    protected string ReadUntil(byte until)
    {
        // At the end there is nothing to read, so an empty string is returned rather than decoding
        // zero bytes.
        if (_index >= _endIndex)
            return string.Empty;

        var start = _index;
        // If the delimiter is missing, the cursor stops at the end and the rest of the data is
        // returned.
        TryConsume(until);
        var result = TextEncodings.dqp.GetString(_data.Array!, start, _index - start);
        return result;
    }

    /// <inheritdoc />
    public override string ToString()
        => TextEncodings.dqp.GetString(Data.AsSpan());

    private int _index;
    private readonly int _endIndex;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ArraySegment<byte> _data;
}
