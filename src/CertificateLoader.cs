using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Creates <see cref="X509Certificate2"/> instances from raw bytes.
/// </summary>
internal static class CertificateLoader
{
    /// <summary>
    /// Creates a <see cref="X509Certificate2"/> from an array of bytes.
    /// </summary>
    public static X509Certificate2 LoadCertificate(byte[] bytes)
    {
        // The byte array may hold DER, PEM or PKCS12 data; unreadable bytes throw
        // CryptographicException.
        return new X509Certificate2(bytes);
    }

    /// <summary>
    /// Creates a <see cref="X509Certificate2"/> from an array of bytes, a password and key storage flags.
    /// </summary>
    public static X509Certificate2 LoadCertificate(byte[] bytes, string password, X509KeyStorageFlags keyStorageFlags)
    {
        // The password is only used for PKCS12 data; the flags choose where and how any private
        // key is stored.
        return new X509Certificate2(bytes, password, keyStorageFlags);
    }

    /// <summary>
    /// Creates a <see cref="X509Certificate2Collection"/> from an array of bytes that represent a certificate file.
    /// </summary>
    /// <param name="bytes">An array of bytes that represent a certificate file. This file can be single certificate file or a PKCS12 (PFX) file.</param>
    /// <param name="password">The password required to access the X.509 certificate.</param>
    /// <param name="keyStorageFlags">A bitwise combination of the enumeration values that control where and how to import the certificate.</param>
    /// <returns>The collection of <see cref="X509Certificate2"/></returns>
    public static X509Certificate2Collection LoadCertificateCollection(byte[] bytes, string password, X509KeyStorageFlags keyStorageFlags)
    {
        // Unlike the single-certificate loaders, this keeps every certificate in a PFX, including
        // chain certificates.
        var x509Certificates = new X509Certificate2Collection();
        // Import appends to the collection and throws CryptographicException on unreadable data or
        // a wrong password.
        x509Certificates.Import(bytes, password, keyStorageFlags);

        return x509Certificates;
    }
}
