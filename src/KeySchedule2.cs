/*
 * Builds HKDF label bytes from a TlsLabel, a LabelContext and an output length, then runs
 * HKDF-Expand over a Secret to produce a new Secret. DeriveSecret is ExpandLabel with the
 * transcript hash as context and the algorithm's hash size as the requested length.
 */
using Rebex.Net.Tls13.CryptoServices.Extensions;

/// <summary>
/// Implements the Derive-Secret and HKDF-Expand-Label functions of the TLS 1.3 key schedule (RFC 8446).
/// </summary>
internal static class KeySchedule2
{
    public static Secret DeriveSecret(Secret secret, TlsLabel label, TranscriptHash messagesHash, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId)
        => ExpandLabel(secret, label, messagesHash, (int)hashingAlgorithmId.GetHashSizeInBytes(), hashingAlgorithmId);

    public static Secret ExpandLabel(Secret secret, TlsLabel label, LabelContext context, int length, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId)
    {
        // For the 'Expand_Label', return 'OKM' of OKM Length
        var hkdfLabel = BuildHkdfLabel(label: label, context: context, length: length);

        var streamResult = Hkdf.Expand(
                    (HkdfKey)secret,
                    hkdfLabel,
                    (int)hashingAlgorithmId.GetHashSizeInBytes(),
                    length,
                    hashingAlgorithmId);

        // Release is called only after Expand has read the label bytes.
        BufferReleaseExtensions.Release(hkdfLabel);
        return (Secret)streamResult;
    }

    private static ByteSegment<byte> BuildHkdfLabel(TlsLabel label, LabelContext context, int length)
    {
        ByteSegment<byte> bytes = context.Bytes;
        var contextLength = bytes.Length;

        bytes = label.Value;
        var labelLength = bytes.Length;

        // 2-byte length, 1-byte label length, label, 1-byte context length, context
        var totalLengthEncoded = 4 + labelLength + contextLength;

        // The rented array may be longer than needed, so the span is cut to exactly
        // totalLengthEncoded bytes. For a 12-byte label and a 32-byte context that is 2 + 1 + 12 +
        // 1 + 32 = 48.
        var data = ArrayExtensions.AsSpan<byte>(System.Buffers.ArrayPool<byte>.Shared.Rent(totalLengthEncoded), 0, totalLengthEncoded);
        using (var w = BufferPool2.SharedPool.Rent(data))
        {
            // The length must fit in 16 bits, and the label and the context in 255 bytes each,
            // because they are written as two-byte and one-byte fields.
            w.WriteUInt16BE((ushort)length);
            w.WriteUInt8((byte)labelLength);
            SegmentExtensions2.WriteSegment(w, (ByteSegment<byte>)label);
            w.WriteUInt8((byte)contextLength);
            SegmentExtensions2.WriteSegment(w, (ByteSegment<byte>)context);
        }

        return data;
    }
}
