internal static partial class HandshakeReader
{
    /// <summary>
    /// Creates and returns a new TLSHandshake decoder function that decodes a TLSHandshake message.
    /// Decoder function is used which not required to know the size of the message.
    /// </summary>
    /// <param name="deserializer">A deserializer.</param>
    /// <param name="log">The log where the "noteworthy" events will be recorded about decoding.</param>
    public static System.Func<DeserializeRecordResult, ItemList<HandshakeMessage3>, IContext, OutputBatch<ItemList<HandshakeMessage3>, Tls13Result<HandshakeMessage3>>> CreateMessageReader(IMessageDeserializer deserializer, IScopedLogger log)
    {
        // Both arguments are captured by the returned closure, so they are checked once here
        // instead of on every record.
        if (deserializer is null)
            throw new System.ArgumentNullException(nameof(deserializer));
        if (log is null)
            throw new System.ArgumentNullException(nameof(log));

        // The returned pair carries the left-over state into the next call, where it becomes the
        // pending argument.
        return (record, pending, context) =>
        {
            var result = ReadMessages(deserializer, pending, record, context, log);
            var messages = result.Messages;
            var state = result.State;

            // A non-empty remainder means a handshake message is split across records, so the
            // record is flagged as fragmented.
            if (!state.Remaining.IsEmpty)
                record.MarkKnownFragmentedHandshake();

            return DeferredExtensions.CreatePair(state, messages);
        };
    }
}
