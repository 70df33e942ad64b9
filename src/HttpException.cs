using System;

/// <summary>
/// The exception an HTTP connection throws; Status tells what kind of failure it was.
/// </summary>
internal class HttpException : Exception
{
	public HttpException(string message, HttpErrorKind status)
		: this(message, status, null)
	{
	}

	public HttpException(string message, HttpErrorKind status, Exception innerException)
		: base(message, innerException)
	{
		Status = status;
	}

	public HttpErrorKind Status { get; private set; }
}
