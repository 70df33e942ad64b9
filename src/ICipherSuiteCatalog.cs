/*
 * Maps a cipher suite and the server write key to a record encryptor, returned either behind
 * IServerRecordEncryptor or as the concrete AeadEncryptor3, each with or without
 * TransformParameters.
 */
using Rebex.Net.Tls13;

/// <summary>
/// Creates record encryptors from the server write key.
/// </summary>
internal interface ICipherSuiteCatalog
{
	IServerRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters);

	IServerRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey);

	AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters);

	AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey);
}
