/*
 * Defines the TLS 1.3 exception hierarchy. Every constructor chain ends in the three-argument base
 * constructor, which records the optional alert and copies it into the inherited Alert, IsRemote
 * and Category. Subclasses override Type, and the syntax and semantic kinds always attach a fatal
 * DecodeError or IllegalParameter alert. Static factories build timeout and general exceptions,
 * and WrapAsTls13Exception turns any exception into this type.
 */
using System;

namespace Rebex.Net.Tls13
{
    internal class Tls13Exception : TlsException
    {
        public Tls13Exception()
            : this(Optional<Alert>.None)
        {
        }

        public Tls13Exception(Optional<Alert> alert)
            : this(string.Empty, null, alert)
        {
        }

        public Tls13Exception(string message)
            : this(message, Optional<Alert>.None)
        {
        }

        public Tls13Exception(string message, Optional<Alert> alert)
            : this(message, null, alert)
        {
        }

        public Tls13Exception(string message, Exception innerException)
            : this(message, innerException, Optional<Alert>.None)
        {
        }

        /// <summary>
        /// No other constructor here calls the base exception constructor directly. When no alert
        /// is given, Alert, IsRemote and Category keep the values the base class gives them.
        /// </summary>
        public Tls13Exception(string message, Exception innerException, Optional<Alert> alert)
            : base(message, innerException)
        {
            Tls13Alert = alert;
            if (alert.HasValue)
            {
                var alertValue = alert.GetValue();
                // The level and description enums are narrowed to bytes because AlertMessage takes
                // the raw byte fields.
                Alert = new AlertMessage((byte)alertValue.Level, (byte)alertValue.Description);
                bool isRemote = alertValue.IsRemote();
                IsRemote = isRemote;
                // The category follows where the alert came from: a remote alert gives RemoteAlert
                // and a local one gives LocalAlert.
                Category = isRemote ? ErrorCategory.RemoteAlert : ErrorCategory.LocalAlert;
            }
        }

        public virtual Tls13ErrorKind Type => Tls13ErrorKind.General;

        public Optional<Alert> Tls13Alert { get; private set; }

        /// <summary>
        /// No alert is passed, so the constructor leaves Category alone and the object initializer
        /// can set Timeout.
        /// </summary>
        public static Tls13Exception CreateTimeoutTls13Exception(Exception currentException) =>
            new Tls13Exception("The operation was not completed within the specified time limit.", currentException)
            {
                Category = ErrorCategory.Timeout
            };

        public static Tls13Exception CreateGeneralTls13Exception(string message, Exception currentException) =>
            CreateGeneralTls13Exception(message, currentException, Optional<Alert>.None);

        /// <summary>
        /// A null or empty message is replaced with text built from the inner exception, so the
        /// exception never carries an empty message.
        /// </summary>
        public static Tls13Exception CreateGeneralTls13Exception(string message, Exception currentException, Optional<Alert> alert) =>
            new Tls13Exception(string.IsNullOrEmpty(message) ? getGeneralExceptionFullMessage(currentException) : message, currentException, alert);

        public static Tls13Exception CreateGeneralTls13Exception(Exception innerException) =>
            CreateGeneralTls13Exception(getGeneralExceptionFullMessage(innerException), innerException);

        /// <summary>
        /// With a null exception this returns "TLS 1.3 - Unexpected error."; with an inner message
        /// "x" it returns "TLS 1.3 - Unexpected error. x".
        /// </summary>
        private static string getGeneralExceptionFullMessage(Exception innerException)
        {
            if (innerException == null)
            {
                return Tls13Messages.UnexpectedErrorMessage;
            }

            return StringFormatter.Format("{0} {1}", Tls13Messages.UnexpectedErrorMessage, innerException.Message);
        }

        /// <summary>
        /// An exception that is already a Tls13Exception, including any subclass, comes back as the
        /// same instance and is not wrapped again.
        /// </summary>
        public static Tls13Exception WrapAsTls13Exception(Exception innerException) =>
            innerException as Tls13Exception ?? CreateGeneralTls13Exception(innerException);
    }

    internal class Tls13HandshakeException : Tls13Exception
    {
        /// <summary>
        /// Chains implicitly to the parameterless base constructor, so the message is empty and no
        /// alert is attached.
        /// </summary>
        public Tls13HandshakeException()
        {
        }

        public Tls13HandshakeException(Optional<Alert> alert)
            : base(alert)
        {
        }

        public Tls13HandshakeException(string message)
            : base(message)
        {
        }

        public Tls13HandshakeException(string message, Optional<Alert> alert)
            : base(message, alert)
        {
        }

        public Tls13HandshakeException(string message, Exception innerException, Optional<Alert> alert)
            : base(message, innerException, alert)
        {
        }

        public Tls13HandshakeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// No alert is passed, so the category given here is the only one set.
        /// </summary>
        public Tls13HandshakeException(string message, Exception innerException, ErrorCategory category)
            : base(message, innerException)
        {
            Category = category;
        }
    }

    /// <summary>
    /// Reports Type ReceiveChannelClosed and never attaches an alert.
    /// </summary>
    internal class Tls13ReceiveChannelClosedException : Tls13Exception
    {
        public Tls13ReceiveChannelClosedException()
            : base(Tls13Messages.ReceiveChannelClosedMessage, Optional<Alert>.None)
        {
        }

        public Tls13ReceiveChannelClosedException(string message)
            : base(message, Optional<Alert>.None)
        {
        }

        public Tls13ReceiveChannelClosedException(string message, Exception innerException)
            : base(message, innerException, Optional<Alert>.None)
        {
        }

        public override Tls13ErrorKind Type => Tls13ErrorKind.ReceiveChannelClosed;
    }

    internal class Tls13SemanticException : Tls13Exception
    {
        /// <summary>
        /// One shared static value, so every semantic exception carries the same fatal
        /// IllegalParameter alert.
        /// </summary>
        [SensitiveData]
        private static Optional<Alert> _illegalParameterAlert =
            (Optional<Alert>)new Alert(AlertLevel2.Fatal, AlertProtocol.AlertDescription.IllegalParameter);

        public Tls13SemanticException()
            : base(createAlert())
        {
        }

        public Tls13SemanticException(string message)
            : base(message, createAlert())
        {
        }

        public Tls13SemanticException(string message, Exception innerException)
            : base(message, innerException, createAlert())
        {
        }

        public override Tls13ErrorKind Type => Tls13ErrorKind.Semantic;

        private static Optional<Alert> createAlert() => _illegalParameterAlert;
    }

    internal class Tls13SyntaxException : Tls13Exception
    {
        [SensitiveData]
        private static Optional<Alert> _decodeAlert =
            (Optional<Alert>)new Alert(AlertLevel2.Fatal, AlertProtocol.AlertDescription.DecodeError);

        public Tls13SyntaxException()
            : base(createDecodeErrorAlert())
        {
        }

        public Tls13SyntaxException(string message)
            : base(message, createDecodeErrorAlert())
        {
        }

        public Tls13SyntaxException(string message, Exception innerException)
            : base(message, innerException, createDecodeErrorAlert())
        {
        }

        public override Tls13ErrorKind Type => Tls13ErrorKind.Syntax;

        private static Optional<Alert> createDecodeErrorAlert() => _decodeAlert;
    }
}
