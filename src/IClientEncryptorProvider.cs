/*
 * Same shape as ICipherSuiteCatalog but keyed by a CipherKey: each method pairs a cipher suite and
 * key, optionally with TransformParameters, and yields an IRecordEncryptor or AeadEncryptor3.
 */
using Rebex.Net.Tls13;

/// <summary>
/// Creates record encryptors from the client write key.
/// </summary>
internal interface IClientEncryptorProvider
{
	IRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters);

	IRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey);

	AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters);

	AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey);
}
