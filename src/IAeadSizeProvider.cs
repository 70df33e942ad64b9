using Rebex.Net.Tls13;

/// <summary>
/// Creates record decryptors from the client write key.
/// </summary>
internal interface IAeadSizeProvider
{
	IReadKeySetter CreateDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, RecordState2 transformParameters);

	IReadKeySetter CreateDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey);

	AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, RecordState2 transformParameters);

	AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey);
}
