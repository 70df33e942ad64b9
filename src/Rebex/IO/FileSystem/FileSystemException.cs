using System;
using System.IO;
namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Represents a general errors returned by file-system related operations.
	/// </summary>
	internal class FileSystemException : Exception
	{
		/// <summary>
		/// Creates a new instance of the exception without arguments
		/// </summary>
		public FileSystemException()
		{
		}
		/// <summary>
		/// Creates a new instance of the exception with the specified error message
		/// </summary>
		/// <param name="message">Error message</param>
		public FileSystemException(string message)
			: base(message)
		{
		}
		/// <summary>
		/// Creates a new instance of the exception with the specified error message
		/// and inner exception
		/// </summary>
		/// <param name="message">Error message</param>
		/// <param name="innerException">Original exception</param>
		public FileSystemException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
		/// <summary>
		/// Creates a new instance of <see cref="IOException"/> with error message and stack trace
		/// as this exception, but as IO exception.
		/// </summary>
		internal IOException WrapAsIoException()
		{
			// Passing this exception as the inner exception keeps its original stack trace and
			// type reachable; the new IOException only copies the message.
			return new IOException(Message, this);
		}
	}
}
