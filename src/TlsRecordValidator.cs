/*
 * Validates each received TLS record against the handshake state and against the record received
 * before it. CreateRecordValidator returns a delegate that, for a record without an error, runs an
 * application-data check, a ChangeCipherSpec check and a handshake-interleaving check in that
 * order, reading the handshake task through the supplied function each time. The delegate returns
 * a pair of a record and the validation result, and EvaluateRecordResult reports true for an error
 * or an application-data record.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// Provides validator service.
/// </summary>
internal static class TlsRecordValidator
{
    /// <summary>
    /// These message texts are appended after a method-specific prefix when the checks build
    /// UnexpectedMessage errors.
    /// </summary>
    public const string ChangeCipherSpecNotAllowedMessage = "ChangeCipherSpec record is not allowed.";
    public const string HandshakeInterleavingMessage = "Handshake messages must not be interleaved with other record types.";
    public const string ApplicationDataNotAllowedMessage = "Application data record is not allowed.Reason: Handshake is not completed or/and application data are not protected.";

    /// <summary>
    /// The checks are stored as delegates once, so the validator does not create new delegate
    /// instances from the method groups for each record.
    /// </summary>
    private static readonly Func<DeserializeRecordResult, Func<Task>, Tls13Result<DeserializeRecordResult>> _applicationDataAllowedFunc = propagationOfTheAppDataAllowed;
    private static readonly Func<DeserializeRecordResult, Func<Task>, Tls13Result<DeserializeRecordResult>> _changeCipherSpecDataAllowedFunc = changeCipherSpecDataAllowed;
    private static readonly Func<DeserializeRecordResult, DeserializeRecordResult, Tls13Result<DeserializeRecordResult>> _handshakeNotInterleavedFunc = isNotHandshakeRecordInterleavedWithOtherProtocolRecord;

    /// <summary>
    /// Creates validator of received records.
    /// </summary>
    /// <param name="handshakeTaskFunc">
    /// Returns task of the handshake.
    /// </param>
    /// <returns>
    /// Validator returning the last record and the validation result.
    /// </returns>
    public static Func<Tls13Result<DeserializeRecordResult>, DeserializeRecordResult, IContext, OutputBatch<DeserializeRecordResult, Tls13Result<DeserializeRecordResult>>> CreateRecordValidator(Func<Task> handshakeTaskFunc)
    {
        if (handshakeTaskFunc == null)
        {
            throw new ArgumentNullException(nameof(handshakeTaskFunc));
        }

        return delegate (Tls13Result<DeserializeRecordResult> currentResult, DeserializeRecordResult previousRecord, IContext context)
        {
            // A record that already failed is not validated again; the previous record is paired
            // with the error instead of the failed one.
            if (currentResult.HasError)
            {
                return DeferredExtensions.CreatePair<Tls13Result<DeserializeRecordResult>, DeserializeRecordResult>(previousRecord, currentResult);
            }

            // The application-data check runs first on the record, and its outcome is then passed
            // through the ChangeCipherSpec check and the interleaving check, which compares
            // against the previous record.
            Tls13Result<DeserializeRecordResult> validationResult = OutcomeExtensions.BindWithArg<DeserializeRecordResult, DeserializeRecordResult, DeserializeRecordResult>(
                OutcomeExtensions.BindWithArg<DeserializeRecordResult, Func<Task>, DeserializeRecordResult>(
                    _applicationDataAllowedFunc(currentResult.Value, handshakeTaskFunc),
                    _changeCipherSpecDataAllowedFunc,
                    handshakeTaskFunc),
                _handshakeNotInterleavedFunc,
                previousRecord);
            // The current record is returned even when validation failed, paired with that
            // failure.
            return DeferredExtensions.CreatePair<Tls13Result<DeserializeRecordResult>, DeserializeRecordResult>(currentResult.Value, validationResult);
        };
    }

    /// <summary>
    /// Check that ChangeCipherSpec after handshake is not allowed.
    /// </summary>
    /// <param name="currentResult">
    /// Record to check.
    /// </param>
    /// <param name="handshakeTaskFunc">
    /// Returns task of the handshake.
    /// </param>
    /// <returns>
    /// Same record is returned when checking is succeeded.
    /// </returns>
    private static Tls13Result<DeserializeRecordResult> changeCipherSpecDataAllowed(DeserializeRecordResult currentResult, Func<Task> handshakeTaskFunc)
    {
        // Calling the function here reads the handshake task as it stands when this record is
        // checked.
        Task handshakeTask = handshakeTaskFunc();
        // For example, a ChangeCipherSpec record that arrives while the handshake task is still
        // running and HandshakeFragmented is false passes; once the task completes, the same
        // record is rejected.
        if (currentResult.ContentType == ContentType.ChangeCipherSpec &&
            (currentResult.HandshakeFragmented.Value || handshakeTask.IsCompleted))
        {
            return Tls13Error.UnexpectedMessage("RecordValidatorNode/changeCipherSpecDataAllowed - " + ChangeCipherSpecNotAllowedMessage);
        }

        return currentResult;
    }

    /// <summary>
    /// Evaluates validation result.
    /// </summary>
    /// <param name="result">
    /// Validation result.
    /// </param>
    /// <param name="context">
    /// Current context.
    /// </param>
    /// <returns>
    /// True for an error or an application data record.
    /// </returns>
    public static bool EvaluateRecordResult(Tls13Result<DeserializeRecordResult> result, IContext context)
    {
        return result.Match<bool>(
            error => true,
            record => record.RecordKind == RecordKind.ApplicationData);
    }

    private static Tls13Result<DeserializeRecordResult> isNotHandshakeRecordInterleavedWithOtherProtocolRecord(DeserializeRecordResult currentRecord, DeserializeRecordResult previousRecord)
    {
        // With no previous record the check passes, and after a record flagged as a known
        // fragmented handshake, only another Handshake record is accepted.
        if (previousRecord != null &&
            previousRecord.IsKnownFragmentedHandshakeRecord &&
            currentRecord.ContentType != ContentType.Handshake)
        {
            return Tls13Error.UnexpectedMessage("RecordValidatorNode/isNotHandshakeRecordInterleavedWithOtherProtocolRecord - " + HandshakeInterleavingMessage);
        }

        return currentRecord;
    }

    private static Tls13Result<DeserializeRecordResult> propagationOfTheAppDataAllowed(DeserializeRecordResult currentResult, Func<Task> handshakeTaskFunc)
    {
        Task handshakeTask = handshakeTaskFunc();
        // Application data passes only when the handshake task is completed and
        // HandshakeFragmented is true; a completed task with false, or a task not yet completed,
        // gives an UnexpectedMessage error.
        if (currentResult.ContentType == ContentType.ApplicationData &&
            (!handshakeTask.IsCompleted || !currentResult.HandshakeFragmented.Value))
        {
            return Tls13Error.UnexpectedMessage("RecordValidatorNode/propagationOfTheAppDataAllowed  - " + ApplicationDataNotAllowedMessage);
        }

        return currentResult;
    }
}
