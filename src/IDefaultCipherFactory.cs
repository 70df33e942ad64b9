/*
 * Mirrors ICipherSuiteCatalog for decryption: from a cipher suite and an EncryptionKey, with or
 * without TransformParameters, it yields an IReadCipher or the concrete AeadDecryptor3.
 */
using Rebex.Net.Tls13;

/// <summary>
/// Creates record decryptors from the server write key.
/// </summary>
internal interface IDefaultCipherFactory
{
	IReadCipher CreateDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters);

	IReadCipher CreateDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey);

	AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters);

	AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey);
}
