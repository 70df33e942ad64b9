using System;

namespace Rebex.IO
{
    /// <summary>
    /// Occurs when a file system error occurs.
    /// </summary>
    /// <remarks>
    /// The following table shows the initial property values for an instance of <see cref="FilesystemException"/> class.
    /// <list type="table">
    /// <listheader><term>Property</term><description>Initial Value</description></listheader>
    /// <item><term><see cref="P:System.Exception.Message"/></term><description>The error message registered for the filesystem error.</description></item>
    /// <item><term><see cref="P:System.Exception.InnerException"/></term><description>A null reference (<code>Nothing</code> in Visual Basic)</description></item>
    /// <item><term><see cref="P:System.Exception.StackTrace"/></term><description>A null reference (<code>Nothing</code> in Visual Basic) until initialized by a throw expression</description></item>
    /// <item><term><see cref="P:System.Exception.Source"/></term><description>The assembly name from which this exception was thrown</description></item>
    /// <item><term><see cref="P:System.Exception.HelpLink"/></term><description>A null reference (<code>Nothing</code> in Visual Basic)</description></item>
    /// <item><term><see cref="P:System.Exception.TargetSite"/></term><description>A null reference (<code>Nothing</code> in Visual Basic)</description></item>
    /// <item><term><see cref="P:Rebex.IO.FilesystemException.Code" /></term><description>0 (Zero)</description></item>
    /// </list>
    /// </remarks>
    internal class FilesystemException : Exception
    {
        /// <summary>
        /// Being const, these texts are copied into every assembly that references them, so
        /// changing one means rebuilding those assemblies.
        /// </summary>
        internal const string InvalidPath = "Invalid path.";
        internal const string DirectoryNotEmpty = "Directory is not empty.";
        internal const string AccessDenied = "Access denied.";
        #region public properties

        /// <summary>
        /// Gets the filesystem error.
        /// </summary>
        /// <value>The filesystem error.</value>
        public ErrorMessages2 Error
        {
            // Fixed at construction by the private setter.
            get;
            private set;
        }

        /// <summary>
        /// Gets the numeric error code associated with this exception.
        /// </summary>
        /// <value>Numeric error code.</value>
        public int Code
        {
            // Only the four-argument constructor sets a real value; every other constructor passes
            // 0.
            get;
            private set;
        }

        #endregion // public properties

        #region constructors/destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesystemException"/> class
        /// with the specified filesystem error code.
        /// </summary>
        /// <param name="filesystemError">The filesystem error.</param>
        public FilesystemException(ErrorMessages2 filesystemError)
            : this(filesystemError, 0, FileSystemBase.ErrorText(filesystemError), null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesystemException"/> class
        /// with the specified filesystem error code and inner exception.
        /// </summary>
        /// <param name="filesystemError">The filesystem error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference (<code>Nothing</code> in Visual Basic) if no inner exception is specified.</param>
        public FilesystemException(ErrorMessages2 filesystemError, Exception innerException)
            : this(filesystemError, 0, FileSystemBase.ErrorText(filesystemError), innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesystemException"/> class
        /// with the specified filesystem error code and overridden message.
        /// </summary>
        /// <param name="filesystemError">The filesystem error.</param>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public FilesystemException(ErrorMessages2 filesystemError, string message)
            : this(filesystemError, 0, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesystemException"/> class
        /// with the specified filesystem error code, numeric code, overridden message, and inner exception.
        /// </summary>
        /// <param name="filesystemError">The filesystem error.</param>
        /// <param name="nativeErrorCode">The numeric error code.</param>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference (<code>Nothing</code> in Visual Basic) if no inner exception is specified.</param>
        public FilesystemException(ErrorMessages2 filesystemError, int nativeErrorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            // All other constructors end here. Unless a message is passed in, the text is the one
            // FileSystemBase.ErrorText gives for the error.
            this.Error = filesystemError;
            this.Code = nativeErrorCode;
        }
        #endregion // constructors/destructors
    }
}
