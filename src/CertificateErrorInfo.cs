/*
 * Carries a certificate failure as a detail text, a StatusCode and an optional cause, and turns
 * codes into user-facing messages. GetErrorMessage is the one mapping from code to text, used both
 * by the Message property here and by CertificateLoadException when it builds its base message.
 */
using System;

public struct CertificateErrorInfo
{
	public string Detail;

	public StatusCode Code;

	public Exception Cause;

	/// <summary>
	/// Computed on every read rather than stored, so changing Code or Cause later changes the
	/// message.
	/// </summary>
	public string Message => GetErrorMessage(Code, Cause);

	public CertificateErrorInfo(string detail, StatusCode code, Exception cause = null)
	{
		Detail = detail;
		Code = code;
		Cause = cause;
	}

	/// <summary>
	/// Each listed code gets fixed text and ignores the exception, even when one is passed; only
	/// unlisted codes reach the default branch.
	/// </summary>
	public static string GetErrorMessage(StatusCode code, Exception exception = null)
	{
		switch (code)
		{
		case StatusCode.NoError:
			return "No error.";
		case StatusCode.InvalidCertificateUri:
			return "Specified certificate URI is invalid.";
		case StatusCode.InvalidStoreLocation:
			return "Specified store location is invalid.";
		case StatusCode.NotAllowedParameters:
			return "Specified certificate URI contains not allowed parameters.";
		case StatusCode.DuplicateParameters:
			return "Specified certificate URI contains duplicate parameters.";
		case StatusCode.CertificateNotFound:
			return "Certificate not found at specified location.";
		case StatusCode.PrivateKeyNotFound:
			return "Private key not found at specified location.";
		case StatusCode.EmptyCertificateChain:
			return "Specified certificate resulted in an empty certificate chain.";
		case StatusCode.InvalidCertificateFile:
			return "Specified certificate file is corrupted or password is invalid.";
		case StatusCode.InvalidKeyFile:
			return "Specified key file is corrupted or password is invalid.";
		case StatusCode.NoPrivateKey:
			return "Specified certificate has no associated private key.";
		case StatusCode.CannotOpenStore:
			return "Unable to open specified Certificate Store.";
		case StatusCode.CannotIterateStore:
			return "Unable to iterate certificates in specified Certificate Store.";
		case StatusCode.CannotBuildChain:
			return "Unable to build chain from specified certificate.";
		case StatusCode.UnsupportedCertificateFormat:
			return "Specified certificate is either corrupted or uses unsupported format.";
		// For an unlisted code the exception's own message is preferred when it is non-empty, so a
		// cause with message "Access denied" yields that text; a null exception or an empty
		// message gives the generic sentence.
		default:
			if (!string.IsNullOrEmpty(exception?.Message))
			{
				return exception.Message;
			}
			return "A certificate error occurred.";
		}
	}
}
