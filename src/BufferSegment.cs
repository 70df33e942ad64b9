/*
 * Parses HTTP/1.x messages from a FrameReader. ReadStartLineAsync checks a request line or a
 * status line and resets the body mode. ReadHeaderAsync is then called for each header line and
 * records Connection, Content-Length and Transfer-Encoding into shared fields. ReadBodyAsync uses
 * the resulting body mode and contentLength to copy the body into caller buffers, and for chunked
 * bodies contentLength also serves as the chunk state. ReadContentAsync serves bytes already
 * buffered in the reader before reading from the stream.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

internal class BufferSegment
{
    public const string UpgradeHeader = "upgrade";

    public const string ConnectionHeader = "connection";

    public const string ContentLengthHeader = "content-length";

    public const string TransferEncodingHeader = "transfer-encoding";

    public const string HostHeader = "host";

    public const string RealIpHeader = "x-real-ip";

    public const string ForwardedForHeader = "x-forwarded-for";

    public const string SslCertHeader = "x-ssl-cert";

    /// <summary>
    /// Unlike the lowercase name constants that ReadHeaderAsync matches against, these hold
    /// mixed-case ASCII bytes and include the ": " separator.
    /// </summary>
    public static readonly ArraySegment<byte> HostPrefix;

    public static readonly ArraySegment<byte> RealIpPrefix;

    public static readonly ArraySegment<byte> ForwardedForPrefix;

    public static readonly ArraySegment<byte> SslCertPrefix;

    private readonly FrameReader reader;

    /// <summary>
    /// Set from a Connection header; values other than keep-alive, close or upgrade leave the
    /// previous value in place.
    /// </summary>
    private ConnectionHeaderKind connection;

    /// <summary>
    /// Reset to None by each ReadStartLineAsync call and changed only by Content-Length and
    /// Transfer-Encoding headers, through the Combine methods.
    /// </summary>
    private TransferEncodingKind body;

    /// <summary>
    /// In ContentLength mode this is the number of bytes still to read. In Chunked mode it is a
    /// state: -1 expects a size line, a positive value is the chunk data left, 0 expects the line
    /// break after chunk data, -2 expects the empty line after the zero-size chunk, and -3 means
    /// the body is finished.
    /// </summary>
    private long contentLength;

    public BufferSegment(IStreamReader receiver, int bufferSize)
    {
        reader = new FrameReader(receiver, bufferSize);
    }

    static BufferSegment()
    {
        BufferSegment.HostPrefix = (ArraySegment<byte>) TextEncodings.Ascii.GetBytes("Host: ");
        BufferSegment.RealIpPrefix = (ArraySegment<byte>) TextEncodings.Ascii.GetBytes("X-Real-IP: ");
        BufferSegment.SslCertPrefix = (ArraySegment<byte>) TextEncodings.Ascii.GetBytes("X-SSL-CERT: ");
        BufferSegment.ForwardedForPrefix = (ArraySegment<byte>) TextEncodings.Ascii.GetBytes("X-Forwarded-For: ");
    }

    /// <summary>
    /// (Read-only) The connection mode and respected semantics.
    /// </summary>
    public ConnectionHeaderKind Connection
    {
        get { return connection; }
        internal set { connection = value; }
    }

    /// <summary>
    /// (Read-only) The content mode.
    /// </summary>
    public TransferEncodingKind Body
    {
        get { return body; }
    }

    /// <summary>
    /// (Read-only) The remaining length of the current content transfer.
    /// </summary>
    public long ContentLength
    {
        get { return contentLength; }
    }

    /// <summary>
    /// (Read-only) A value indicating whether the reader holds buffered data.
    /// </summary>
    public bool HasBufferedData
    {
        get { return reader.Buffer.Length > 0; }
    }

    /// <summary>
    /// Synchronously copies from the reader's buffer with no limit passed, without reading the
    /// stream.
    /// </summary>
    public int Receive(ArraySegment<byte> buffer)
    {
        return reader.Buffer.Read(buffer, null);
    }

    /// <summary>
    /// With checkStartLine true the line must look like a request line; with false it must look
    /// like a status line.
    /// </summary>
    public async Task<(FrameKind Kind, ArraySegment<byte> Data)> ReadStartLineAsync(bool checkStartLine)
    {
        // Clears body-mode state left by the previous message; contentLength is not reset here,
        // but each header mode sets it before it is used.
        body = TransferEncodingKind.None;

        var (kind, line) = await reader.ReadFrameAsync().ConfigureAwait(false);
        if (kind != FrameKind.Line)
        {
            return (kind, line);
        }

        if (checkStartLine)
        {
            // 32 is the ASCII space.
            int firstSpace = SegmentExtensions.IndexOfItem<byte>(line, 32);
            int lastSpace = SegmentExtensions.LastIndexOfItem<byte>(line, 32);
            // Needs at least two spaces, "HTTP/" right after the last one, and more than eight
            // bytes from the last space to the line end. For "GET / HTTP/1.1\r\n" (16 bytes) the
            // spaces are at 3 and 5, and 5 + 8 = 13 < 16, so it passes; "GET /\r\n" has one space
            // and fails.
            bool valid = lastSpace >= 0 && lastSpace != firstSpace && lastSpace + 8 < line.Count
                && line[lastSpace + 1] == (byte)'H'
                && line[lastSpace + 2] == (byte)'T'
                && line[lastSpace + 3] == (byte)'T'
                && line[lastSpace + 4] == (byte)'P'
                && line[lastSpace + 5] == (byte)'/';
            if (!valid)
            {
                // The invalid line is consumed with Advance before returning; the valid path
                // returns the line without calling Advance.
                reader.Advance(line);
                return (FrameKind.Invalid, line);
            }

            return (FrameKind.Line, line);
        }

        // Status line: it must start with "HTTP/" and its first space must be at index 8 or later;
        // in "HTTP/1.1 200 OK" the space is at 8.
        int space = SegmentExtensions.IndexOfItem<byte>(line, 32);
        if (space >= 8
            && line[0] == (byte)'H'
            && line[1] == (byte)'T'
            && line[2] == (byte)'T'
            && line[3] == (byte)'P'
            && line[4] == (byte)'/')
        {
            return (FrameKind.Line, line);
        }

        reader.Advance(line);
        return (FrameKind.Invalid, line);
    }

    public async Task<(FrameKind Kind, HeaderFieldReader Field)> ReadHeaderAsync()
    {
        var (kind, line) = await reader.ReadFrameAsync().ConfigureAwait(false);
        if (kind != FrameKind.Line)
        {
            return (kind, null);
        }

        // The name is matched against lowercase constants, so only lowercase names change state;
        // any other header is returned without touching state.
        var field = new HeaderFieldReader(line);
        switch (field.Name)
        {
            case ConnectionHeader:
                // The value must be exactly one of these words in any letter case; "keep-alive,
                // Upgrade" matches none and leaves connection unchanged.
                switch (field.Value.ToLowerInvariant())
                {
                    case "keep-alive":
                        connection = ConnectionHeaderKind.KeepAlive;
                        break;
                    case "close":
                        connection = ConnectionHeaderKind.Close;
                        break;
                    case UpgradeHeader:
                        connection = ConnectionHeaderKind.Upgrade;
                        break;
                }
                break;

            case ContentLengthHeader:
                // A repeated Content-Length gives InvalidLength even when the values match, and
                // one after Transfer-Encoding gives Ambiguous; in both cases the value is not
                // parsed.
                body = CombineWithContentLength();
                if (body == TransferEncodingKind.ContentLength)
                {
                    // Unparseable or negative values mark the length invalid, which makes
                    // ReadBodyAsync throw.
                    if (!long.TryParse(field.Value, out contentLength) || contentLength < 0)
                    {
                        body = TransferEncodingKind.InvalidLength;
                    }
                }
                break;

            case TransferEncodingHeader:
                body = CombineWithTransferEncoding();
                if (body == TransferEncodingKind.Chunked)
                {
                    // Only the single coding "chunked" is accepted, in any letter case; "gzip,
                    // chunked" becomes Unsupported.
                    if (!field.Value.Equals("chunked", StringComparison.OrdinalIgnoreCase))
                    {
                        body = TransferEncodingKind.Unsupported;
                    }
                    // Puts the chunk state at "expect a size line".
                    contentLength = -1;
                }
                break;
        }

        return (FrameKind.Line, field);
    }

    /// <summary>
    /// Returns the bytes copied; 0 when nothing is available or a Content-Length body is done; -2
    /// for bad chunk framing; -1 once a chunked body is complete. An empty buffer returns 0 without
    /// reading.
    /// </summary>
    public async Task<int> ReadBodyAsync(ArraySegment<byte> buffer)
    {
        if (buffer.Count == 0)
        {
            return 0;
        }

        switch (body)
        {
            case TransferEncodingKind.None:
                // With no length header, the body is read until the stream yields 0, capped only
                // by the buffer size.
                return await ReadContentAsync(buffer, buffer.Count).ConfigureAwait(false);

            case TransferEncodingKind.ContentLength:
            {
                if (contentLength == 0)
                {
                    return 0;
                }

                int read = await ReadContentAsync(buffer, contentLength).ConfigureAwait(false);
                // With a length of 100 and a 64-byte buffer, the first call reads up to 64 and
                // leaves 36, the next reads 36, and a third returns 0.
                contentLength -= read;
                return read;
            }

            case TransferEncodingKind.Chunked:
            {
                int total = 0;
                // Chunk framing is copied into the buffer together with the data, so one call can
                // return a size line plus chunk data. Each call ends after a chunk's closing line
                // break.
                while (buffer.Count > 1)
                {
                    if (contentLength > 0)
                    {
                        int read = await ReadContentAsync(buffer, contentLength).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            return total;
                        }

                        contentLength -= read;
                        buffer = buffer.Slice(read);
                        total += read;
                        continue;
                    }

                    if (contentLength == -1)
                    {
                        // Reserves 32 bytes for a size line. With less room left, the call returns
                        // what was already copied, and throws only if nothing was.
                        if (buffer.Count < 32)
                        {
                            if (total == 0)
                            {
                                throw new InvalidOperationException("Not enough space in the buffer.");
                            }
                            return total;
                        }

                        int read = await ReadChunkSizeAsync(buffer).ConfigureAwait(false);
                        if (read < 0)
                        {
                            return -2;
                        }
                        if (read == 0)
                        {
                            return total;
                        }

                        buffer = buffer.Slice(read);
                        total += read;
                        // A zero size marks the last chunk, so the state moves to -2 instead of
                        // reading data.
                        if (contentLength == 0)
                        {
                            contentLength = -2;
                        }
                        continue;
                    }

                    if (contentLength == 0 || contentLength == -2)
                    {
                        int read = await ReadChunkDataAsync(buffer).ConfigureAwait(false);
                        if (read < 0)
                        {
                            return -2;
                        }
                        if (read == 0)
                        {
                            return total;
                        }

                        // Moves state 0 to -1 so a size line is read next, or -2 to -3 to mark the
                        // end of the body.
                        contentLength--;
                        return total + read;
                    }

                    // Reached only in state -3, after the last chunk's closing line.
                    return -1;
                }

                // The loop ended with at most one byte of room left and nothing copied.
                if (total == 0)
                {
                    throw new InvalidOperationException("Not enough single space in the buffer.");
                }
                return total;
            }

            // InvalidLength, Ambiguous and Unsupported land here, so callers must check Body
            // before reading.
            default:
                throw new InvalidOperationException("Unexpected content transfer encoding encountered.");
        }
    }

    /// <summary>
    /// limit caps the bytes taken from whichever source is used. When the reader holds buffered
    /// data only that buffer is read, so one call never mixes buffer and stream.
    /// </summary>
    private async Task<int> ReadContentAsync(ArraySegment<byte> buffer, long limit)
    {
        if (HasBufferedData)
        {
            return reader.Buffer.Read(buffer, limit);
        }

        // The cast cannot overflow, because Min is at most buffer.Count, which is an int.
        int count = (int)Math.Min(buffer.Count, limit);
        return await reader.ReadAsync(buffer.Slice(0, count)).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the raw size line into target and returns its length. Returns 0 at end of stream, and
    /// -1 for an invalid frame or a size that is not plain hex. The parsed size is written to
    /// contentLength.
    /// </summary>
    private async Task<int> ReadChunkSizeAsync(ArraySegment<byte> target)
    {
        var (kind, line) = await reader.ReadFrameAsync().ConfigureAwait(false);
        if (kind == FrameKind.EndOfStream)
        {
            return 0;
        }
        if (kind == FrameKind.Invalid)
        {
            return -1;
        }

        // Only the newline is trimmed, so extensions or spaces make the parse fail. "1a" parses as
        // 26, while "ffffffffffffffff" parses as -1 and is rejected by the sign check.
        string size = TextEncodings.Ascii.GetString(SegmentExtensions.TrimTrailingNewLine(line));
        if (size.Length == 0
            || !long.TryParse(size, NumberStyles.AllowHexSpecifier, null, out contentLength)
            || contentLength < 0)
        {
            reader.Advance(line);
            return -1;
        }

        // The line is copied raw with its newline, so the output keeps the chunk framing.
        line.CopyTo(target);
        return line.Count;
    }

    /// <summary>
    /// Reads the line that must follow chunk data or the zero-size chunk. Any text before its
    /// newline, such as a trailer header, makes it return -1.
    /// </summary>
    private async Task<int> ReadChunkDataAsync(ArraySegment<byte> target)
    {
        var (kind, line) = await reader.ReadFrameAsync().ConfigureAwait(false);
        if (kind == FrameKind.EndOfStream)
        {
            return 0;
        }
        if (kind == FrameKind.Invalid)
        {
            return -1;
        }

        if (SegmentExtensions.TrimTrailingNewLine(line).Count > 0)
        {
            reader.Advance(line);
            return -1;
        }

        line.CopyTo(target);
        return line.Count;
    }

    /// <summary>
    /// First Content-Length gives ContentLength, a repeat gives InvalidLength, and one after
    /// Transfer-Encoding gives Ambiguous.
    /// </summary>
    private TransferEncodingKind CombineWithContentLength()
    {
        switch (body)
        {
            case TransferEncodingKind.None:
                return TransferEncodingKind.ContentLength;
            case TransferEncodingKind.ContentLength:
            case TransferEncodingKind.InvalidLength:
                return TransferEncodingKind.InvalidLength;
            case TransferEncodingKind.Unsupported:
            case TransferEncodingKind.Ambiguous:
            case TransferEncodingKind.Chunked:
                return TransferEncodingKind.Ambiguous;
            default:
                throw new InvalidOperationException("Unexpected content transfer encoding encountered.");
        }
    }

    /// <summary>
    /// First Transfer-Encoding gives Chunked, one after Content-Length gives Ambiguous, and a
    /// repeat gives Unsupported.
    /// </summary>
    private TransferEncodingKind CombineWithTransferEncoding()
    {
        switch (body)
        {
            case TransferEncodingKind.None:
                return TransferEncodingKind.Chunked;
            case TransferEncodingKind.ContentLength:
            case TransferEncodingKind.Ambiguous:
            case TransferEncodingKind.InvalidLength:
                return TransferEncodingKind.Ambiguous;
            case TransferEncodingKind.Unsupported:
            case TransferEncodingKind.Chunked:
                return TransferEncodingKind.Unsupported;
            default:
                throw new InvalidOperationException("Unexpected content transfer encoding encountered.");
        }
    }
}
