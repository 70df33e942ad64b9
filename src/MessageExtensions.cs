using System;

internal static class MessageExtensions
{
    /// <summary>
    /// Per entry: 3 length bytes, the certificate bytes, a 2-byte extensions length, plus the
    /// extensions' encoded length. For a 100-byte certificate with no extensions that is 105. The
    /// sum is an int with no overflow check.
    /// </summary>
    public static int GetTotalLength(this ByteSegment<CertificateEntry> entries)
    {
        int length = 0;
        using (ByteSegment<CertificateEntry>.ReadOnlyViewCursor cursor = entries.GetEnumerator())
        {
            while (cursor.MoveNext())
            {
                CertificateEntry entry = cursor.Current;
                ByteSegment<byte> data = entry.GetCertificateBytes();
                length += 3 + data.Length + 2 + entry.GetEncodedLength();
            }
        }
        return length;
    }

    public static bool HasFlags(this ConnectionTarget parameters, ResponseFlags flags)
    {
        if (parameters == null) throw new ArgumentNullException(nameof(parameters));
        // True only when every bit in flags is set; an empty flags value always gives true.
        return (parameters.Flags & flags) == flags;
    }
}
