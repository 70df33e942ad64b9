/*
 * Turns each outgoing send operation into serialized TLS record bytes through a delegate built
 * once from a serializer, channel settings and a logger. The delegate logs the operation, picks
 * the record-layer version from the operation and the endpoint role, serializes the segment, maps
 * the serialized payload back onto the operation, and then releases the operation's chunks.
 */
using System;
using Rebex;

/// <summary>
/// Creates pipeline that serializes outgoing TLS records.
/// </summary>
internal static class TlsOutgoingPipeline
{
    /// <summary>
    /// Creates outgoing pipeline.
    /// </summary>
    /// <param name="recordSerializer">Serializer of TLS records.</param>
    /// <param name="channelSettings">Custom channel settings.</param>
    /// <param name="log">Instance of particular logger.</param>
    public static Callback<SendOperation, Tls13Result<SendOperation>> CreateOutgoingPipeline(
        RecordSerializer recordSerializer,
        Tls13Configuration channelSettings,
        IScopedLogger log)
    {
        // All three arguments are checked here, once, so the returned delegate can use them on
        // every call without further checks.
        if (recordSerializer == null)
        {
            throw new ArgumentNullException(nameof(recordSerializer));
        }

        if (channelSettings == null)
        {
            throw new ArgumentNullException(nameof(channelSettings));
        }

        if (log == null)
        {
            throw new ArgumentNullException(nameof(log));
        }

        return delegate (SendOperation operation)
        {
            try
            {
                LogTlsPacket(log, operation);
                // A ClientHello sent by a client endpoint gets version Tls10 in the record header,
                // and every other record gets Tls12.
                ProtocolVersion3 recordVersion = operation.ToSendDataRequest(channelSettings);
                return OutcomeExtensions.Map<SerializedRecord, SendOperation>(
                    recordSerializer.Serialize(
                        operation.Segment,
                        operation.Header,
                        recordVersion,
                        operation.Buffer,
                        operation.State),
                    record => operation.WithBytes(record.Payload));
            }
            finally
            {
                // This runs whether serialization returns or throws, so the operation's chunks are
                // released on both paths.
                operation.DisposeChunks();
            }
        };
    }

    private static void LogTlsPacket(IScopedLogger log, SendOperation operation)
    {
        // Returning early skips formatting the content-type name and dumping the segment when
        // verbose logging is off.
        if (!LogWriter.IsEnabled(log, LogLevel.Verbose))
        {
            return;
        }

        LogWriter.WriteData(
            log,
            LogLevel.Verbose,
            "TLS",
            StringFormatter.Format("Sending TLS packet ({0}):", TlsHelpers.GetContentTypeName(operation.Header)),
            operation.Segment);

        // Only alerts and handshake messages get a readable line in addition to the raw dump; a
        // payload of another type, or no payload, is skipped.
        switch (operation.Header)
        {
            case ContentType.Alert:
                Alert alert = operation.Payload.GetValueOrDefault(null) as Alert;
                if (alert != null)
                {
                    LogWriter.Write(log, LogLevel.Verbose, "TLS", "Sending {0}.", alert);
                }
                break;
            case ContentType.Handshake:
                HandshakeState2 handshake = operation.Payload.GetValueOrDefault(null) as HandshakeState2;
                if (handshake != null)
                {
                    LogWriter.Write(log, LogLevel.Verbose, "TLS", "Sending {0}.", handshake.Message.ToString());
                }
                break;
        }
    }
}
