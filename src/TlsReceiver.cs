/*
 * Turns a deserialized record into an alert outcome. Existing errors pass through as failures.
 * Otherwise the record's remainder is read through a pooled reader into an Alert, which is logged
 * and returned inside a failure. MatchesHandshake accepts any error and plaintext alert records.
 */
using System;
using Rebex;

internal static class TlsReceiver
{
    public static Func<Tls13Result<DeserializeRecordResult>, Tls13Result<Alert>> CreateReceiver(IDeserializer2 deserializer, IScopedLogger log)
    {
        if (deserializer == null)
            throw new ArgumentNullException("deserializer");
        if (log == null)
            throw new ArgumentNullException("log");

        return (source) =>
        {
            if (source.HasError)
                return OutcomeExtensions.CastFailure<Alert>(source.Error);

            DeserializeRecordResult record = source.Value;

            Alert alert;
            // The reader is disposed at the end of this block, so the alert is fully read before
            // logging.
            using (IBinaryReader reader = BufferPool2.Shared.Rent(record.Remainder))
            {
                alert = deserializer.Deserialize(reader);
            }

            LogTlsMessage(log, alert);
            // Even a successfully read alert yields a failure, carrying the alert, no exception
            // and a true flag.
            return OutcomeExtensions.CastFailure<Alert>(new Tls13Error((Optional<Alert>)alert, Optional<Exception>.None, true));
        };
    }

    private static void LogTlsMessage(IScopedLogger log, Alert alert)
    {
        // Only the Debug line is checked first, which skips GetDescription when Debug is off; the
        // Verbose line is written without a check.
        if (LogWriter.IsEnabled(log, LogLevel.Debug))
            LogWriter.Write(log, LogLevel.Debug, "TLS", "Alert:{0} was received.", alert.GetDescription());
        LogWriter.Write(log, LogLevel.Verbose, "TLS", "Received {0}.", alert);
    }

    public static bool MatchesHandshake(Tls13Result<DeserializeRecordResult> source, IContext context)
    {
        return source.Match<bool>(
            (error) => true,
            (record) =>
            {
                if (record.RecordKind == RecordKind.Plaintext)
                {
                    return record.ContentType == ContentType.Alert;
                }
                return false;
            });
    }
}
