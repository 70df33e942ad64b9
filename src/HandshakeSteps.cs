/*
 * Builds step functions that take an input, a Unit state and a context, and return a batch pairing
 * Unit with Tls13Result<HandshakeMessage4> outcomes, plus a predicate over deserialized records.
 * Alerts become failures. The shared step collects states on the request and emits the message
 * once pending work allows. Flags captured at creation decide whether a step closes the context.
 */
using System;
using System.Linq;

internal static class HandshakeSteps
{
    public static Func<Alert, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> CreateHandshakeStep(bool resumed)
    {
        return (alert, state, context) =>
        {
            // Optional values are not involved here: the raw alert alone becomes the error, and
            // the step always returns this failure whether or not it closes the context.
            var error = new Tls13Error(alert);
            if (resumed) {
                context.Close();
            }
            return DeferredExtensions.CreatePair<Tls13Result<HandshakeMessage4>, Unit>(Unit.Default, OutcomeExtensions.CastFailure<HandshakeMessage4>(error));
        };
    }

    public static Func<NextState, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> GetSharedStep()
    {
        return (nextState, state, context) =>
        {
            DataRequest request = context.Request as DataRequest;
            IHandshakeState handshake = request as IHandshakeState;
            handshake.Records.Add(nextState);

            // With PendingCount 3, one pending item is released and an empty batch is returned;
            // with 1 or 0, the request itself is emitted as the handshake message.
            if (request.PendingCount > 1)
            {
                request.ReleasePending();
                return DeferredExtensions.CreatePair<Tls13Result<HandshakeMessage4>, Unit>(Unit.Default, Enumerable.Empty<Tls13Result<HandshakeMessage4>>());
            }

            return DeferredExtensions.CreatePair<Tls13Result<HandshakeMessage4>, Unit>(Unit.Default, OutcomeExtensions.CastValue<HandshakeMessage4>((HandshakeMessage4)handshake));
        };
    }

    public static Func<DeserializeRecordResult, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> CreateRecordStep(bool isServer)
    {
        return (record, state, context) =>
        {
            HandshakeMessage4 message = context.Request as HandshakeSession;
            if (isServer) {
                context.Close();
            }
            return DeferredExtensions.CreatePair<Tls13Result<HandshakeMessage4>, Unit>(Unit.Default, OutcomeExtensions.CastValue<HandshakeMessage4>(message));
        };
    }

    public static bool IsCompleteMessage(Tls13Result<DeserializeRecordResult> source, IContext context)
    {
        // Errors match only when marked as propagated; successful records match only when they are
        // plaintext with handshake content.
        if (source.HasError)
            return source.Error.IsErrorPropagated;

        DeserializeRecordResult record = source.Value;
        if (record.RecordKind == RecordKind.Plaintext)
            return record.ContentType == ContentType.Handshake;
        return false;
    }
}
