/*
 * Certificate-specific CryptographicException, so handlers for CryptographicException also catch
 * it; both constructors pass straight to the base.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	internal class CertificateException : CryptographicException
	{
		public CertificateException(string message)
			: base(message)
		{
		}

		public CertificateException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
