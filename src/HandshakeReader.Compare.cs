internal static partial class HandshakeReader
{
    /// <summary>
    /// Determines whether the record result is an error or a plaintext ChangeCipherSpec record.
    /// </summary>
    /// <param name="record">The record result.</param>
    /// <param name="context">The context.</param>
    /// <returns>true if the result is an error or a plaintext ChangeCipherSpec record; otherwise false.</returns>
    public static bool IsHandshakeMessage(Tls13Result<DeserializeRecordResult> record, IContext context)
    {
        // An error result is let through as well, so a failed record is handled downstream rather
        // than silently dropped.
        return record.Match(
            _ => true,
            msg => msg.RecordKind == RecordKind.Plaintext
                   && msg.ContentType == ContentType.ChangeCipherSpec);
    }
}
