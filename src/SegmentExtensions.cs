using System;
using System.Web;
using Rebex.TlsProxy.Util;

/// <summary>
/// Provides extension methods for one-dimensional arrays and <see cref="ArraySegment{T}"/> values.
/// </summary>
internal static class SegmentExtensions
{
    /*
     * One-dimensional array extensions.
     */

    #region One-dimentional arrays

    /*
     * Array operations with offset
     */

    /// <summary>
    /// Gets an <see cref="ArraySegment{T}"/> over the array, starting in the specified <paramref name="offset"/>
    /// and covering the entire rest of the buffer.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> is null.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> is negative or is greater than the buffer's length.
    /// </exception>
    public static ArraySegment<T> SliceFrom<T>(this T[]? array, int offset)
    {
        if (array == null)
            throw new ArgumentNullException("segment");
        if (offset < 0 || offset > array.Length)
            throw new ArgumentOutOfRangeException("offset");
        // The slice runs to the end of the array, so an offset equal to the length gives an empty
        // segment rather than an error.
        return new ArraySegment<T>(array, offset, array.Length - offset);
    }

    /// <summary>
    /// Gets an <see cref="ArraySegment{T}"/> over the array, starting in the specified <paramref name="offset"/>
    /// and covering the specified number of <paramref name="count"/> elements.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> is null.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> or <paramref name="count"/> is negative.
    /// <br/>-or-<br/>
    /// Sum of <paramref name="offset"/> and <paramref name="count"/> is greater than the buffer's length.
    /// <br/>-or-<br/>
    /// The <paramref name="offset"/> is greater than the buffer's length.
    /// </exception>
    public static ArraySegment<T> Slice<T>(this T[]? array, int offset, int count)
    {
        if (array == null)
            throw new ArgumentNullException("segment");

        if (offset < 0 || offset > array.Length)
            throw new ArgumentOutOfRangeException("offset");

        // Checked after the offset, so offset + count cannot go past the end; with offset 3, count
        // 5 and length 6 this throws.
        if (count < 0 || offset + count > array.Length)
            throw new ArgumentOutOfRangeException("count");
        return new ArraySegment<T>(array, offset, count);
    }

    /*
     * ArraySegment ops
     */

    /// <summary>
    /// Determines whether the given segment covers no bytes.
    /// </summary>
    public static bool IsEmpty(this ArraySegment<byte> segment)
        => segment.Count == 0;

    /// <summary>
    /// Determines whether the given segment is empty or consists of a single newline ("\n" or "\r\n").
    /// </summary>
    public static bool IsNewLine(this ArraySegment<byte> segment)
    {
        switch (segment.Count)
        {
            case 0:
                return true;
            case 1:
                return segment[0] == '\n';
            case 2:
                return segment[0] == '\r' && segment[1] == '\n';
            default:
                return false;
        }
    }

    /// <summary>
    /// Searches for the specified object and returns the index of the first occurrence within the
    /// buffer of the given segment.
    /// </summary>
    /// <returns>The zero-based index of the first occurrence of <paramref name="value"/> within the
    /// underlying array, if found within the range of the <paramref name="segment"/>; otherwise, –1.</returns>
    public static int IndexOfItem<T>(this ArraySegment<T> segment, T value)
        where T : IEquatable<T>
    {
        // The result is an index into the whole array, not into the segment: for a segment at
        // offset 4, a match at its first byte returns 4.
        return Array.IndexOf(segment.Array!, value, segment.Offset, segment.Count);
    }

    /// <summary>
    /// Searches for the specified object and returns the index of the first occurrence within the
    /// buffer of the given segment, starting from given <paramref name="offset"/> within the segment.
    /// If the <paramref name="offset"/> is not specified, the search starts from the beginnig.
    /// </summary>
    /// <returns>The zero-based index of the first occurrence of <paramref name="value"/> within the
    /// underlying array, if found within the range of the <paramref name="segment"/>; otherwise, –1.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> is outside the range of valid indexes within the given segment.
    /// </exception>
    /// <seealso cref="Array.IndexOf{T}(T[], T, int, int)"/>
    public static int IndexOfFrom<T>(this ArraySegment<T> segment, T value, int offset = 0)
        where T : IEquatable<T>
    {
        if (offset < 0 || offset > segment.Count)
            throw new ArgumentOutOfRangeException("offset");
        // The search starts offset items into the segment but still returns an array index; an
        // offset equal to Count searches nothing and gives -1.
        return Array.IndexOf(segment.Array!, value, segment.Offset + offset, segment.Count - offset);
    }

    /// <summary>
    /// Searches for the specified object and returns the index of the last occurrence within the
    /// buffer of the given segment.
    /// </summary>
    /// <returns>The zero-based index of the last occurrence of <paramref name="value"/> within the
    /// underlying array, if found within the range of the <paramref name="segment"/>; otherwise, –1.</returns>
    public static int LastIndexOfItem<T>(this ArraySegment<T> segment, T value)
        where T : IEquatable<T>
    {
        // The start index below would be Offset - 1 for an empty segment, so an empty segment
        // returns -1 before the search.
        if (segment.Count == 0)
            return -1;
        // Array.LastIndexOf searches backward from the start index, so passing the last item of
        // the segment with Count items covers exactly the segment.
        return Array.LastIndexOf(segment.Array!, value, segment.Offset + segment.Count - 1, segment.Count);
    }

    /// <summary>
    /// Trims newline characters at the end of the segment.
    /// </summary>
    /// <remarks>
    /// <para>This effectively allows a single '\n' and/or '\r' to appear at the end.</para>
    /// </remarks>
    /// <param name="segment">The line to trim the newline characters from.</param>
    /// <returns>New segment without the line endings.</returns>
    public static ArraySegment<byte> TrimTrailingNewLine(this ArraySegment<byte> segment)
    {
        if (segment.Count == 0)
            return segment;
        var i = segment.Count - 1;
        // A lone trailing '\r' is not a line ending here and is kept.
        if (segment[i] != (byte)'\n')
            return segment;
        // The i > 0 test keeps a segment holding only "\n" from reading before its first byte;
        // "ab\r\n" trims to "ab" and "\n" trims to empty.
        if (i > 0 && segment[i - 1] == (byte)'\r')
            i--;
        // The result shares the same array; no bytes are copied.
        return new ArraySegment<byte>(segment.Array!, segment.Offset, i);
    }

    /// <summary>
    /// Gets a new array segment that contains no more than specified number of items.
    /// </summary>
    public static ArraySegment<T> Truncate<T>(this ArraySegment<T> segment, long maxCount)
    {
        // The cast is only reached when maxCount is below Count, so it always fits in an int; a
        // negative maxCount would reach the constructor and throw.
        if (maxCount < segment.Count)

            return new ArraySegment<T>(segment.Array!, segment.Offset, (int)maxCount);

        // The original segment is returned as is, still sharing its array.
        return segment;
    }

    /// <summary>
    /// Concatenates the content of the <paramref name="segment"/> and the given <paramref name="other"/> segment.
    /// </summary>
    public static ArraySegment<T> Concat<T>(this ArraySegment<T> segment, ArraySegment<T> other)
    {
        // Both inputs are copied into a fresh array, so the result never aliases either input; two
        // empty segments give an empty array.
        var newArray = new T[segment.Count + other.Count];
        segment.CopyTo(newArray);
        other.CopyTo(newArray, segment.Count);
        return new ArraySegment<T>(newArray);
    }

    /// <summary>
    /// Concatenates the <paramref name="other"/> segment and the content of the given segment.
    /// </summary>
    public static ArraySegment<T> Prepend<T>(this ArraySegment<T> segment, ArraySegment<T> other)
    {
        // Same as Concat with the order swapped: the other segment's items come first.
        var newArray = new T[other.Count + segment.Count];
        other.CopyTo(newArray);
        segment.CopyTo(newArray, other.Count);
        return new ArraySegment<T>(newArray);
    }

    #endregion

    /*
     * Byte array extensions
     */

    #region Byte arrays

    /// <summary>
    /// An empty ArraySegment.
    /// </summary>
    public static readonly ArraySegment<byte> EmptySegment = ArraySegment<byte>.Empty;

    #endregion

    /*
     * Channel, socket and certificate extensions
     */

    #region Channels, sockets and certificates

    /// <summary>
    /// Determines whether the given channel state lies above the limit of 100.
    /// </summary>
    public static bool IsOverLimit(this ChannelState state)
        => (int)state > 100;

    /// <summary>
    /// Gets the socket as a stream reader, wrapping it if it is not one already.
    /// </summary>
    public static IStreamReader AsWrapped(this TlsSocket socket)
        => socket as IStreamReader ?? new Wrapper(socket);

    /// <summary>
    /// Encodes the raw data of the certificate in the specified header format.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The <paramref name="format"/> is <see cref="HttpHeaderFormat.None"/>.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="format"/> is not a known format.
    /// </exception>
    public static string FormatAs(this CertificateInfo certificate, HttpHeaderFormat format)
    {
        switch (format)
        {
            case HttpHeaderFormat.None:
                throw new InvalidOperationException("Invalid use of Encode(None).");
            case HttpHeaderFormat.UrlEncoded:
                // The three encodings share the same raw data; only the text form differs.
                return HttpUtility.UrlEncode(certificate.ydw());
            case HttpHeaderFormat.Base16:
                // BitConverter writes bytes as "0A-1B"; removing the dashes leaves "0A1B", two
                // upper-case hex digits per byte.
                return BitConverter.ToString(certificate.ydw()).Replace("-", "");
            case HttpHeaderFormat.Base64:
                return Convert.ToBase64String(certificate.ydw());
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Returns a human-readable one-line summary of the certificate in the chain (validity period and issuer included).
    /// </summary>
    public static string DescribeCertificate(this CertificateChain? chain)
    {
        // A missing chain and a chain with no certificate are both described the same way.
        if (chain == null || chain.gsz == null)
            return "<none>";

        var cert = chain.gsz;
        // Dates use a fixed yyyy-MM-dd pattern so the summary reads the same in every culture; the
        // issuer falls back to yde() when dfu() is null.
        return $"{cert.eph}: {cert.ydg()} ({cert.ydu():yyyy-MM-dd}/{cert.ydt():yyyy-MM-dd}); ISSUER={cert.ydd().dfu() ?? cert.yde()}";
    }

    #endregion
}
