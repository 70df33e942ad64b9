/*
 * Exception raised when a certificate cannot be loaded, keeping the location tried and the
 * StatusCode, with its message built by CertificateErrorInfo.GetErrorMessage from the code and
 * inner exception.
 */
using System;
using Rebex.Security.Certificates;

internal class CertificateLoadException : CertificateException
{
	private readonly string location;

	private readonly StatusCode errorCode;

	public string Location => location;

	public StatusCode ErrorCode => errorCode;

	public CertificateLoadException(string location, StatusCode errorCode, Exception innerException = null)
		: base(CertificateErrorInfo.GetErrorMessage(errorCode, innerException), innerException)
	{
		this.location = location;
		this.errorCode = errorCode;
	}
}
