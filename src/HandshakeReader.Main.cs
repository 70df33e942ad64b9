internal static partial class HandshakeReader
{
    /// <summary>
    /// Deserializes the handshake messages available from the pending data and the received record.
    /// Reading stops when no further message can be read, no data is left,
    /// or a message carries supported versions.
    /// </summary>
    /// <param name="deserializer">The message deserializer.</param>
    /// <param name="pending">The data left over from previous records.</param>
    /// <param name="record">The received record.</param>
    /// <param name="context">The context.</param>
    /// <param name="log">A log use the events will be recorded.</param>
    /// <returns>Returns the deserialized messages and the data left over.</returns>
    private static ProcessingResult ReadMessages(
        IMessageDeserializer deserializer,
        ItemList<HandshakeMessage3> pending,
        DeserializeRecordResult record,
        IContext context,
        IScopedLogger log)
    {
        var r = new System.Collections.Generic.List<Tls13Result<HandshakeMessage3>>();
        var lastNext = pending;
        var origBuf = GetInputBuffer(record, lastNext);
        var versionsFound = false;

        while (true)
        {
            // A header kept from an earlier record means the body is still incomplete, so only the
            // rest is read against that header.
            var decodeResult = lastNext.Header.HasValue
                ? deserializer.DeserializeWithHeader(origBuf, lastNext.Header.GetValue())
                : deserializer.Deserialize(origBuf);
            lastNext = decodeResult;

            var parseSucceeded = false;
            var handshakeMessageOpt = decodeResult.Message;

            if (handshakeMessageOpt.HasValue)
            {
                var handshakeMessage = handshakeMessageOpt.GetValue();
                LogReceivedMessage(log, handshakeMessage);
                r.Add(handshakeMessage);

                // Reading stops after a message carrying supported versions, since the bytes after
                // it may need different handling once the version is known.
                var stateErrorOpt = handshakeMessage.GetSupportedVersions();
                versionsFound = stateErrorOpt.HasValue;

                // After a whole message the pending header is cleared, so the next pass starts
                // from a fresh header.
                lastNext = new ItemList<HandshakeMessage3>(Optional<MessageHeader>.None, decodeResult.Remaining);
                parseSucceeded = true;

                // A ServerHello that selects an older version keeps the bytes after it, for the
                // engine the connection is handed over to.
                if (versionsFound && handshakeMessage is ServerHelloMessage2 serverHello)
                    serverHello.FollowingData = decodeResult.Remaining.Copy();
            }

            origBuf = lastNext.Remaining;
            // A failed parse leaves lastNext as the decoder's partial result, so its header and
            // remainder wait for the next record.
            if (!parseSucceeded || origBuf.IsEmpty || versionsFound)
                break;
        }

        // The pseudo message keeps the output from being empty when a record only held part of a
        // message.
        if (r.Count == 0)
            // Need more data
            r.Add(EmptyPseudoMessage.Instance);
        else if (r.Count > 1)
            context.Statistics.AddCoalescedMessages(r.Count - 1);

        return new ProcessingResult(r, lastNext);
    }

    private static void LogReceivedMessage(
        IScopedLogger log,
        HandshakeMessage3 handshakeMessage)
    {
        // The level check avoids building the name string when debug output is off; the verbose
        // line leaves that to the writer.
        if (LogWriter.IsEnabled(log, Rebex.LogLevel.Debug))
            LogWriter.Write(log, Rebex.LogLevel.Debug, "TLS", "HandshakeMessage:{0} was received.", handshakeMessage.GetName());

        LogWriter.Write(log, Rebex.LogLevel.Verbose, "TLS", "Received {0}.", handshakeMessage);
    }

    private static ByteSegment<byte> GetInputBuffer(
        DeserializeRecordResult record,
        ItemList<HandshakeMessage3> pending)
    {
        var origBuf = pending.Remaining;
        // Left-over bytes go first so that a split message is rebuilt in order; with nothing left
        // over, the record buffer is used unchanged.
        if (!origBuf.IsEmpty)
            origBuf = ArrayFactory.Concat(pending.Remaining, record.Remainder);
        else
            origBuf = record.Remainder;

        return origBuf;
    }

    private struct ProcessingResult
    {
        public ProcessingResult(
            System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage3>> messages,
            ItemList<HandshakeMessage3> state)
        {
            this.state = state;
            this.messages = messages;
        }
        public System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage3>> Messages { readonly get { return messages; }
                                                                      private set { messages = value; } }
        public ItemList<HandshakeMessage3> State { readonly get { return state; }
                              private set { state = value; } }
        private System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage3>> messages;
        private ItemList<HandshakeMessage3> state;
    }
}
