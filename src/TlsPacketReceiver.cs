/*
 * Returns a delegate that deserializes one received record using the session's key material and
 * secret state. It then hands back the early-data state together with the deserialization result.
 * A successful record under handshake keys sets SkipEarlyData. Before that point, a bad-record-MAC
 * failure under handshake keys is only logged as skipped 0-RTT data, and the failure is still
 * returned.
 */
using System;
using Rebex;

internal static class TlsPacketReceiver
{
	public static Func<ByteSegment<byte>, EarlyDataState?, IContext, OutputBatch<EarlyDataState, Tls13Result<DeserializeRecordResult>>> CreatePacketReceiver(RecordDeserializerBase? deserializer, IScopedLogger? log)
	{
		if (deserializer == null) throw new ArgumentNullException(nameof(deserializer));
		if (log == null) throw new ArgumentNullException(nameof(log));

		return delegate (ByteSegment<byte> dpwBuffer, EarlyDataState? isContinuedDecryption, IContext readContext)
		{
			// A null state means there is no earlier state to continue from, so a fresh one starts
			// with SkipEarlyData false.
			var readInfo = isContinuedDecryption ?? new EarlyDataState();
			var tlsConnectionState = readContext.Request as HandshakeSession;
			var resultTlsRawAlignedMessage = deserializer.Deserialize(dpwBuffer, Optional<RecordHeader>.qfw, tlsConnectionState.KeyMaterial, tlsConnectionState.SecretState);

			// a record protected with handshake keys ends the early data phase
			if (resultTlsRawAlignedMessage.HasValue && tlsConnectionState.UsesHandshakeKeys)
			{
				readInfo.SkipEarlyData = true;
			}

			if (tlsConnectionState.UsesHandshakeKeys && !readInfo.SkipEarlyData && resultTlsRawAlignedMessage.HasError && TaskExceptionExtensions.IsBadRecordMacFailure(resultTlsRawAlignedMessage.Error))
			{
				log.wrx(LogLevel.Info, "TLS", "Error while decrypting data (skipping O-RTT data).");
			}

			// Failures go back unchanged, so only successfully decrypted records reach AddMessage
			// and the verbose log.
			if (!resultTlsRawAlignedMessage.HasValue)
				return DeferredExtensions.CreatePair(readInfo, resultTlsRawAlignedMessage);

			var decrypted = resultTlsRawAlignedMessage.Value;

			tlsConnectionState.AddMessage(decrypted);

			if (LogWriter.nro(log, LogLevel.Verbose))
			{
				LogReceivedPacket(log, decrypted);
			}

			return DeferredExtensions.CreatePair(readInfo, resultTlsRawAlignedMessage);
		};
	}

	private static void LogReceivedPacket(IScopedLogger log, DeserializeRecordResult plaintext)
	{
		LogWriter.nrv(log, LogLevel.Verbose, "TLS", StringFormatter.xhg("Received TLS packet ({0}):", TlsHelpers.GetContentTypeName(plaintext.ContentType)), plaintext.Remainder);
	}

	public class EarlyDataState
	{
		public bool SkipEarlyData { get; set; }
	}
}
