using System;

/// <summary>
/// Binds a private key to a certificate.
/// </summary>
internal static class CertificateBinder
{
	/// <summary>
	/// Attaches the key to the certificate. With <paramref name="usePrivateKey"/> false the
	/// certificate is left as it is. The key is held in memory, so the storage options
	/// (<paramref name="readOnly"/>, <paramref name="exportable"/>) change nothing here.
	/// </summary>
	public static void Bind(CertificateInfo certificate, AsymmetricPrivateKey privateKey, bool usePrivateKey, bool readOnly, bool exportable)
	{
		if (certificate == null)
			throw new ArgumentNullException("certificate");
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");
		if (!usePrivateKey)
			return;
		certificate.AttachPrivateKey(privateKey, true);
	}
}
