using System;
using System.Diagnostics;

/// <summary>
/// Reads the name and the value of a single HTTP header line.
/// </summary>
internal class HeaderFieldReader : SegmentReader
{
    /// <inheritdoc />
    public HeaderFieldReader(ArraySegment<byte> line)
        : base(line)
    {
        SkipWhitespace();
        // The cursor stays on the ':' so the Value getter can step over it; a line with no colon
        // makes the whole trimmed line the name.
        _name = ReadUntil((byte)':').TrimEnd().ToLowerInvariant();
    }

    /// <summary>
    /// Gets the header name in lower case.
    /// </summary>
    public string Name => _name;

    /// <summary>
    /// Gets the header value; it is read on first access.
    /// </summary>
    public string Value
    {
        get
        {
            if (_value == null)
            {
                // Skips the ':' left by the constructor; when there was no colon the reader is
                // already at its end and stays there.
                Advance(1);
                SkipWhitespace();
                // Reading stops at '\r', and a bare '\n' ending is trimmed, so either line ending
                // is left out of the value.
                _value = ReadUntil((byte)'\r').TrimEnd('\n');
            }

            return _value;
        }
    }

    private string? _value;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string _name;
}
