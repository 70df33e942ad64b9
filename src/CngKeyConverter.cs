using System.Security.Cryptography;

/// <summary>
/// Converts keys between CNG key blobs and PublicKeyInfo / AsymmetricPrivateKey. Derived
/// converters implement the blob formats through ICertificateCodec (private keys) and
/// IPublicKeyCodec (public keys).
/// </summary>
internal abstract class CngKeyConverter
{
	public virtual byte[] GetCngPrivateKeyBlob(AsymmetricPrivateKey privateKey) => PrivateKeyCodec.ExportPrivateKeyBlob(privateKey);

	public virtual byte[] GetCngPublicKeyBlob(PublicKeyInfo publicKey) => PublicKeyCodec.ExportPublicKeyBlob(publicKey);

	public virtual PublicKeyInfo GetPublicKeyInfo(byte[] publicKeyBlob) => PublicKeyCodec.ImportPublicKey(publicKeyBlob);

	public virtual AsymmetricPrivateKey GetPrivateKeyInfo(byte[] privateKeyBlob) => PrivateKeyCodec.ParseKeyBlob(privateKeyBlob);

	private ICertificateCodec PrivateKeyCodec =>
		this as ICertificateCodec ?? throw new CryptographicException("Private key blobs are not supported by this converter.");

	private IPublicKeyCodec PublicKeyCodec =>
		this as IPublicKeyCodec ?? throw new CryptographicException("Public key blobs are not supported by this converter.");
}
