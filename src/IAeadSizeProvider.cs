/*
 * Builds record decryptors for a cipher suite from the client write key, as IReadKeySetter or as
 * AeadDecryptor3. Each kind also has an overload without TransformParameters.
 */
using Rebex.Net.Tls13;

/// <summary>
/// Creates record decryptors from the client write key.
/// </summary>
internal interface IAeadSizeProvider
{
	IReadKeySetter CreateDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters);

	IReadKeySetter CreateDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey);

	AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters);

	AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey);
}
