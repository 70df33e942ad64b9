using System;

using Rebex.Net.Tls13;

/// <summary>
/// The AEAD algorithms of the TLS 1.3 cipher suites (RFC 8446, B.4): their key, IV and tag sizes,
/// and the record encryptors and decryptors of both sides.
/// </summary>
internal interface CipherSuiteProviderBase : IClientEncryptorProvider, ICipherSuiteCatalog, IDecryptorFactory, IDisposable
{
	KeySize2 GetKeySize(StandardCipherSuite cipherSuite);

	bool IsCipherSuiteSupported(StandardCipherSuite cipherSuite);

	ByteSize GetIvSize(StandardCipherSuite cipherSuite);

	TagLength GetAuthTagSize(StandardCipherSuite cipherSuite);

	ByteSegment<StandardCipherSuite> GetSupportedCipherSuites();

	BlockLength GetBlockSize(StandardCipherSuite cipherSuite);
}
