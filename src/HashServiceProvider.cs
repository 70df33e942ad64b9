/*
 * Turns a cipher suite or a hashing algorithm id into a transcript hash service or a hashing
 * algorithm, and says which cipher suites it can serve.
 */
using System;

using Rebex.Net.Tls13;
using Rebex.Security.Cryptography;

/// <summary>
/// Creates transcript hash services.
/// </summary>
internal interface HashServiceProvider : IDisposable
{
	HashService CreateHashService(StandardCipherSuite cipherSuite);

	HashService CreateHashService(HashingAlgorithmId hahAlgorithmId);

	bool IsCipherSuiteSupported(StandardCipherSuite cipherSuite);

	HashingAlgorithm CreateHashingAlgorithm(HashingAlgorithmId hashAlgorithmId);

	HashingAlgorithmId GetHashAlgorithmIdForCipherSuite(StandardCipherSuite cipherSuite);
}
