/*
 * Classifies a Tls13Error by its optional inner exception and its optional alert, and turns it
 * into the exception or alert to surface. The predicates on the inner exception return false when
 * there is none, except IsUnexpectedFailure, which treats a missing inner exception as unexpected.
 * Cancellation is judged against the DataRequest's DataFlowSource, so an
 * OperationCanceledException raised while that source has not requested cancellation is handled
 * apart from a requested cancel.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.Compatibility;

internal static class TaskExceptionExtensions
{
    public static bool IsChannelClosedFailure(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        return error.InnerException.Match(
            ex => ex is Tls13ReceiveChannelClosedException,
            () => false);
    }

    public static bool IsDowngradeRequiredFailure(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        return error.InnerException.Match(
            ex => ex is Tls13DowngradeRequiredException,
            () => false);
    }

    /// <summary>
    /// With an inner exception the translation rules below apply; without one, a general exception
    /// is built from the error's message or its alert description.
    /// </summary>
    public static Exception PrepareExceptionForDataRequest(this Tls13Error error, DataRequest dataRequest)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        return error.InnerException.Match(
            ex => TranslateException(error, dataRequest, ex),
            () => CreateGeneralException(error));
    }

    private static Exception TranslateException(Tls13Error error, DataRequest request, Exception ex)
    {
        // An OperationCanceledException that the request's own cancellation source did not ask for
        // is returned unchanged rather than wrapped as a TLS failure.
        if (ex is OperationCanceledException && !request.DataFlowSource.IsCancellationRequested)
        {
            return ex;
        }

        // Downgrade requests pass through unwrapped, so they keep their exception type.
        if (ex is Tls13DowngradeRequiredException)
        {
            return ex;
        }

        // Timeouts are checked only after the two pass-through cases; any other exception is
        // wrapped with the error's message and alert.
        if (NetworkHelpers.IsTimeoutError(ex))
        {
            return Tls13Exception.CreateTimeoutTls13Exception(ex);
        }

        return Tls13Exception.CreateGeneralTls13Exception(error.Message, ex, error.Alert);
    }

    private static Exception CreateGeneralException(Tls13Error error)
    {
        // A null or empty message falls back to the text describing the alert.
        string message = string.IsNullOrEmpty(error.Message)
            ? AlertExtensions2.DescribeAlert(error.Alert)
            : error.Message;
        return Tls13Exception.CreateGeneralTls13Exception(message, null, error.Alert);
    }

    /// <summary>
    /// True only for a cancellation that the request did not ask for; a cancel requested through
    /// DataFlowSource, or any other exception, gives false.
    /// </summary>
    public static bool IsFailureNotCanceled(this Tls13Error error, DataRequest request)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        return error.InnerException.Match(
            ex => ex is OperationCanceledException && !request.DataFlowSource.IsCancellationRequested,
            () => false);
    }

    /// <summary>
    /// Unlike IsFailureNotCanceled, this counts any OperationCanceledException, whoever requested
    /// it.
    /// </summary>
    public static bool IsCancellationFailure(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        Optional<Exception> inner = error.InnerException;
        if (!inner.HasValue)
        {
            return false;
        }
        return inner.GetValue() is OperationCanceledException;
    }

    public static bool IsCloseNotifyFailure(this Tls13Error error)
    {
        return error.Alert.Match(
            alert => alert.Description == AlertDescription.CloseNotify,
            () => false);
    }

    /// <summary>
    /// An existing alert is reused; otherwise a fatal alert is built whose description is mapped
    /// from the inner exception, or is InternalError when there is none.
    /// </summary>
    public static Alert CreateFailureAlert(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        return error.Alert.Match(
            alert => alert,
            () => new Alert(
                AlertLevel2.Fatal,
                error.InnerException.Match(
                    ex => AlertExtensions.ToAlertDescription(ex),
                    () => AlertDescription.InternalError)));
    }

    /// <summary>
    /// A propagated error is never unexpected; otherwise only a cancellation counts as expected, so
    /// an error with no inner exception is unexpected.
    /// </summary>
    public static bool IsUnexpectedFailure(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        if (error.IsErrorPropagated)
        {
            return false;
        }
        return error.InnerException.Match(
            ex => !(ex is OperationCanceledException),
            () => true);
    }

    public static bool IsBadRecordMacFailure(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        return error.Alert.Match(
            alert => alert.Description == AlertDescription.BadRecordMac,
            () => false);
    }

    /// <summary>
    /// False without an inner exception; otherwise the network helper's timeout test decides.
    /// </summary>
    public static bool IsTimeoutFailure(this Tls13Error error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        Optional<Exception> inner = error.InnerException;
        if (!inner.HasValue)
        {
            return false;
        }
        return NetworkHelpers.IsTimeoutError(inner.GetValue());
    }
}
