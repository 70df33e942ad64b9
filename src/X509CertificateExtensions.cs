using System;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Helpers for .NET certificates.
/// </summary>
internal static class X509CertificateExtensions
{
	/// <summary>
	/// The public key bytes of the certificate (the content of its subject public key).
	/// </summary>
	public static byte[] GetPublicKeyBlob(X509Certificate2 certificate)
	{
		if (certificate == null)
			throw new ArgumentNullException("certificate");
		return certificate.GetPublicKey();
	}
}
