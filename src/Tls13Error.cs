/*
 * Describes one TLS 1.3 failure as an optional alert, an optional exception, a message, optional
 * extra data and a propagated flag. The flag is kept in an AccessGate: it starts acquired when the
 * caller says so or when the alert is remote, and Propagate acquires it later. The static
 * factories and the implicit conversions build errors with fatal alerts for common descriptions,
 * and an Exception becomes InternalError. WithData returns a new error and leaves this one
 * unchanged.
 */
using System;
using Rebex.Net.Tls13;
using AlertDescription = Rebex.Net.Tls13.AlertProtocol.AlertDescription;

internal class Tls13Error : IEquatable<Tls13Error>
{
    /// <summary>
    /// An acquired gate means the error has been propagated. IsErrorPropagated and Propagate both
    /// read or change this one gate.
    /// </summary>
    private readonly AccessGate _propagationGate;

    public Tls13Error(Alert alert)
        : this(alert, Optional<Exception>.None)
    {
    }

    public Tls13Error(Alert alert, string message)
        : this(alert, Optional<Exception>.None, message)
    {
    }

    public Tls13Error(Alert alert, Optional<Exception> innerException, string message)
        : this((Optional<Alert>)alert, innerException, message, false)
    {
    }

    public Tls13Error(Alert alert, Optional<Exception> innerException)
        : this((Optional<Alert>)alert, innerException, false)
    {
    }

    public Tls13Error(Optional<Alert> alert, Optional<Exception> innerException, string message, bool isErrorPropagated)
        : this(alert, innerException, message, isErrorPropagated, null)
    {
    }

    public Tls13Error(Optional<Alert> alert, Optional<Exception> innerException, string message, bool isErrorPropagated, object data)
    {
        _propagationGate = new AccessGate();
        // Match yields false when there is no alert, so only an explicit flag or a remote alert
        // marks the error as propagated at creation.
        if (isErrorPropagated || alert.Match<bool>(a => a.IsRemote(), () => false))
        {
            _propagationGate.TryAcquire();
        }

        Alert = alert;
        InnerException = innerException;
        // A null message is stored as empty, so Equals, GetHashCode and ToString always see a
        // string.
        Message = message ?? string.Empty;
        Data = data;
    }

    public Tls13Error(Optional<Alert> alert, Optional<Exception> innerException, bool isErrorPropagated)
        : this(alert, innerException, string.Empty, isErrorPropagated)
    {
    }

    public bool IsErrorPropagated => _propagationGate.IsAcquired;

    public Optional<Alert> Alert { get; private set; }

    public Optional<Exception> InnerException { get; private set; }

    /// <summary>
    /// Returns the same value as InnerException.
    /// </summary>
    public Optional<Exception> Exception => InnerException;

    public string Message { get; private set; }

    public object Data { get; private set; }

    public bool Equals(Tls13Error other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Data is compared with object.Equals, so two errors whose Data arrays were built by
        // separate WithData calls compare by array reference and are not equal.
        return IsErrorPropagated == other.IsErrorPropagated
            && object.Equals(Alert, other.Alert)
            && object.Equals(InnerException, other.InnerException)
            && object.Equals(Message, other.Message)
            && object.Equals(Data, other.Data);
    }

    /// <summary>
    /// Returns what TryAcquire reports on the shared gate, and IsErrorPropagated reads that same
    /// gate afterwards.
    /// </summary>
    public bool Propagate() => _propagationGate.TryAcquire();

    public Tls13Error WithData(object data)
    {
        // Data null plus "b" gives "b". Data "a" plus "b" gives {"a","b"}. Adding "c" to that
        // nests it as {{"a","b"},"c"}. The copy keeps the current propagated state.
        object combined = Data != null ? new object[] { Data, data } : data;
        return new Tls13Error(Alert, InnerException, Message, IsErrorPropagated, combined);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Only an exact type match counts, so a derived type never equals a base instance.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((Tls13Error)obj);
    }

    public override int GetHashCode()
    {
        // Data is left out of the hash; because equal errors also have equal other fields, equal
        // objects still hash alike. Missing fields add 0, and each step multiplies by 397 before
        // the XOR.
        int hash = IsErrorPropagated.GetHashCode();
        hash = hash * 397 ^ (Alert != (Alert)null ? Alert.GetHashCode() : 0);
        hash = hash * 397 ^ (InnerException != (Exception)null ? InnerException.GetHashCode() : 0);
        hash = hash * 397 ^ (Message != null ? Message.GetHashCode() : 0);
        return hash;
    }

    public override string ToString()
    {
        // The exception part shows its Message, or "<None>" when there is no exception.
        return StringFormatter.Format(
            "Alert: {0}, Exception: {1}, IsErrorPropagated: {2} Message:{3}",
            new object[]
            {
                Alert,
                InnerException.Match<string>(e => e.Message, () => "<None>"),
                IsErrorPropagated,
                Message
            });
    }

    public static implicit operator Tls13Error(Alert alert) => new Tls13Error(alert);

    /// <summary>
    /// Any exception converts to a fatal InternalError error that carries it as the inner
    /// exception.
    /// </summary>
    public static implicit operator Tls13Error(Exception exception) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.InternalError), (Optional<Exception>)exception);

    public static Tls13Error InternalError(Optional<Exception> exception) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.InternalError), exception);

    public static Tls13Error DefaultIllegalParameter() => IllegalParameter(string.Empty);

    public static Tls13Error DefaultUnexpectedMessage() => UnexpectedMessage(string.Empty);

    public static Tls13Error DefaultUnsupportedExtension() => UnsupportedExtension(string.Empty);

    public static Tls13Error DefaultDecryptError() => DecryptError(string.Empty);

    public static Tls13Error DecryptError(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.DecryptError), Optional<Exception>.None, message);

    public static Tls13Error DefaultDecodeError() => DecodeError(string.Empty);

    public static Tls13Error DecodeError(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.DecodeError), Optional<Exception>.None, message);

    public static Tls13Error DefaultBadCertificate() => BadCertificate(string.Empty);

    public static Tls13Error BadCertificate(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.BadCertificate), Optional<Exception>.None, message);

    public static Tls13Error BadRecordMac(Optional<Exception> exception) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.BadRecordMac), exception);

    public static Tls13Error DefaultBadRecordMac() => BadRecordMac(Optional<Exception>.None);

    /// <summary>
    /// Like every factory here, this always uses the Fatal level.
    /// </summary>
    public static Tls13Error FromDescription(AlertDescription description) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, description), Optional<Exception>.None);

    public static Tls13Error FromDescriptionAndMessage(string message, AlertDescription description) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, description), Optional<Exception>.None, message);

    public static Tls13Error FromDescriptionMessageAndException(string message, AlertDescription description, Optional<Exception> exception) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, description), exception, message);

    public static Tls13Error IllegalParameter(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.IllegalParameter), message);

    internal static Tls13Error UnexpectedMessage(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.UnexpectedMessage), Optional<Exception>.None, message);

    public static Tls13Error UnsupportedExtension(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.UnsupportedExtension), Optional<Exception>.None, message);

    public static Tls13Error DefaultRecordOverflow() => RecordOverflow(string.Empty);

    public static Tls13Error RecordOverflow(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.RecordOverflow), message);

    public static Tls13Error DefaultHandshakeFailure() => HandshakeFailure(string.Empty);

    public static Tls13Error HandshakeFailure(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.HandshakeFailure), message);

    public static Tls13Error DefaultMissingExtension() => MissingExtension(string.Empty);

    public static Tls13Error MissingExtension(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.MissingExtension), message);

    public static Tls13Error DefaultCertificateRequired() => CertificateRequired(string.Empty);

    public static Tls13Error CertificateRequired(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.CertificateRequired), message);

    public static Tls13Error BadCertificateStatusResponse(string message) =>
        new Tls13Error(new Alert(AlertLevel2.Fatal, AlertDescription.BadCertificateStatusResponse), message);

    /// <summary>
    /// The wrapped Tls13Exception carries the same alert. exceptionMessage changes only the
    /// exception's text, while the error itself keeps message.
    /// </summary>
    public static Tls13Error FromMessageAndDescription(string message, AlertDescription description, string exceptionMessage = null)
    {
        var alert = new Alert(AlertLevel2.Fatal, description);
        var exception = new Tls13Exception(exceptionMessage ?? message, (Optional<Alert>)alert);
        return new Tls13Error(alert, (Optional<Exception>)exception, message);
    }
}
