using Rebex.Net.Server;
using System;
using System.Net.Sockets;

namespace Rebex.Net
{
    /// <summary>
    /// Exception for proxy-related errors.
    /// </summary>
    internal class ProxySocketException : NetworkSessionException
    {
        /// <summary>
        /// Keys under which the status and the error code are kept in the exception's Data
        /// dictionary. Code that reads Data directly depends on these names.
        /// </summary>
        private const string PROXY_STATUS = "ProxyStatus";
        private const string PROXY_ERRORCODE = "ErrorCode";

        /// <summary>
        /// Gets or sets the proxy status that was set at the moment of an exception.
        /// </summary>
        public ErrorCodes Status
        {
            get
            {
                object value = Data[PROXY_STATUS];
                // An absent or non-ErrorCodes entry reads as Success, so a missing status looks
                // the same as no error.
                return value is ErrorCodes status ? status : ErrorCodes.Success;
            }
            // SetStatus reads Status back from Data, so the store must come first. Every status
            // change must go through this setter, or Category falls out of step with Status.
            set { Data[PROXY_STATUS] = value; SetStatus(); }
        }

        /// <summary>
        /// Proxy error code.
        /// </summary>
        public int ProxyErrorCode
        {
            get
            {
                object value = Data[PROXY_ERRORCODE];
                // Constructors that take no error code never write this entry, so it reads as 0.
                return value is int errorCode ? errorCode : 0;
            }
            set => Data[PROXY_ERRORCODE] = value;
        }

        /// <summary>
        /// Initializes a new instance with a specified error message, status code, error code, and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="status">This value specifies the proxy status that was set at the moment of an exception.</param>
        /// <param name="errorCode">The proxy error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic) if no inner exception is specified.</param>
        internal ProxySocketException(string message, ErrorCodes status, int errorCode, Exception inner) : base(message, inner)
        {
            // Status is assigned before ProxyErrorCode because its setter also derives the
            // session-level Category.
            Status = status;
            ProxyErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance with a specified error message, status code, and error code.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="status">This value specifies the proxy status that was set at the moment of an exception.</param>
        /// <param name="errorCode">The proxy error code.</param>
        internal ProxySocketException(string message, ErrorCodes status, int errorCode) : base(message)
        {
            Status = status;
            ProxyErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance with a specified proxy status and error message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="status">This value specifies the proxy status that was set at the moment of an exception.</param>
        public ProxySocketException(string message, ErrorCodes status) : base(message) => Status = status;

        /// <summary>
        /// Initializes a new instance with a specified proxy status, error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="status">This value specifies the proxy status that was set at the moment of an exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic) if no inner exception is specified.</param>
        public ProxySocketException(string message, ErrorCodes status, Exception inner) : base(message, inner) => Status = status;

        /// <summary>
        /// Initializes a new instance of the <b>ProxySocketException</b> class based on
        /// specified <see cref="SocketException" />.
        /// </summary>
        /// <param name="exception">A <see cref="SocketException" /> instance.</param>
        public ProxySocketException(SocketException exception) : this(NetResolver.GetErrorMessage(exception), GetSocketExceptionStatus(exception), exception) => ProxyErrorCode = NetResolver.GetErrorCode(exception);

        /// <summary>
        /// Initializes a new instance of the <b>ProxySocketException</b> class based on
        /// specified <see cref="SocketException" /> and specified proxy status.
        /// </summary>
        /// <param name="exception">A <see cref="SocketException" /> instance.</param>
        /// <param name="status">This value specifies the proxy status that was set at the moment of an exception.</param>
        internal ProxySocketException(SocketException exception, ErrorCodes status) : this(NetResolver.GetErrorMessage(exception), status, exception) => ProxyErrorCode = NetResolver.GetErrorCode(exception);

        /// <summary>
        /// Returns the status which corresponds to given <see cref="SocketException"/> error.
        /// </summary>
        /// <param name="exception">The exception thrown by <see cref="Socket"/>.</param>
        private static ErrorCodes GetSocketExceptionStatus(SocketException exception)
        {
            // Groups several socket error codes into one proxy status. Five codes mean
            // ConnectFailure, and one code each maps to ConnectionClosed and SendFailure.
            switch (NetResolver.GetErrorCode(exception))
            {
                case 10051:
                case 10060:
                case 10061:
                case 10064:
                case 10065:
                    return ErrorCodes.ConnectFailure;
                case 10053:
                    return ErrorCodes.ConnectionClosed;
                case 10057:
                    return ErrorCodes.SendFailure;
            }
            // Any code not listed here becomes UnknownError, which SetStatus maps to
            // ErrorCategory.Unknown.
            return ErrorCodes.UnknownError;
        }

        /// <summary>
        /// Gets error message of the specified exception.
        /// </summary>
        /// <param name="exception">The exception thrown by <see cref="Socket"/>.</param>
        /// <returns>The error message of the specified exception.</returns>
        public static string GetErrorMessage(SocketException exception) => NetResolver.GetErrorMessage(exception);

        /// <summary>
        /// Sets the error category that corresponds to the current status.
        /// </summary>
        private void SetStatus()
        {
            ErrorCategory code;
            // Several statuses can share one category: ConnectFailure and SendFailure both give
            // Connection.
            switch (Status)
            {
                case ErrorCodes.ConnectFailure:
                case ErrorCodes.SendFailure:
                    code = ErrorCategory.Connection;
                    break;

                case ErrorCodes.Success:
                    code = ErrorCategory.None;
                    break;

                case ErrorCodes.AsyncError:
                    code = ErrorCategory.Operation;
                    break;

                case ErrorCodes.UnknownError:
                    code = ErrorCategory.Unknown;
                    break;

                case ErrorCodes.Timeout:
                    code = ErrorCategory.Timeout;
                    break;

                case ErrorCodes.ProtocolError:
                case ErrorCodes.ServerProtocolViolation:
                    code = ErrorCategory.Protocol;
                    break;

                case ErrorCodes.AuthenticationFailed:
                    code = ErrorCategory.Authentication;
                    break;

                case ErrorCodes.NameResolutionFailure:
                case ErrorCodes.ProxyNameResolutionFailure:
                    code = ErrorCategory.NameResolution;
                    break;

                case ErrorCodes.ConnectionClosed:
                    code = ErrorCategory.ConnectionClosed;
                    break;

                // Any status without its own case gets None, the same category as Success, so it
                // carries no error category.
                default:
                    code = ErrorCategory.None;
                    break;
            }
            // Category is set on every Status assignment, so it always matches the latest
            // status.
            Category = code;
        }
    }
}
