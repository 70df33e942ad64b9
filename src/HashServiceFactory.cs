/*
 * Maps the five supported TLS 1.3 cipher suites to SHA-256 or SHA-384 and hands out hash services
 * or hashing algorithms for them. Each call builds a new HashingAlgorithm. For hash services, it
 * also builds a new BufferedHashService that takes ownership of that algorithm. Every public
 * method first checks the disposed flag, so after Dispose each of them goes through
 * ExceptionHelper2.ThrowDisposed.
 */
using System;
using System.Collections.Generic;

using Rebex.Net.Tls13;
using Rebex.Security.Cryptography;

/// <summary>
/// Creates hash services for the supported TLS 1.3 cipher suites and hashing algorithms.
/// </summary>
internal class HashServiceFactory : HashServiceProvider, IDisposable {
    private const string UnsupportedCipherSuiteMessage = "Could not create Hash service. Unsupported cipher suite {0}.";

    /// <summary>
    /// Maps each cipher suite to a hash service factory. Its keys decide which suites
    /// CreateHashService and IsCipherSuiteSupported accept, and it holds the same five suites as
    /// the id map below.
    /// </summary>
    private readonly Dictionary<StandardCipherSuite, Func<HashService>> _factories;
    private readonly Dictionary<StandardCipherSuite, HashingAlgorithmId> _cipherSuiteToHashAlgorithmId;
    private bool _isDisposed;

    public HashServiceFactory() {
        _factories = new Dictionary<StandardCipherSuite, Func<HashService>>() {
            { StandardCipherSuite.TLS_AES_128_CCM_8_SHA256, () => createHashServiceWithHashAlgorithm(HashingAlgorithmId.SHA256) },
            { StandardCipherSuite.TLS_AES_128_CCM_SHA256, () => createHashServiceWithHashAlgorithm(HashingAlgorithmId.SHA256) },
            { StandardCipherSuite.TLS_AES_128_GCM_SHA256, () => createHashServiceWithHashAlgorithm(HashingAlgorithmId.SHA256) },
            { StandardCipherSuite.TLS_AES_256_GCM_SHA384, () => createHashServiceWithHashAlgorithm(HashingAlgorithmId.SHA384) },
            { StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256, () => createHashServiceWithHashAlgorithm(HashingAlgorithmId.SHA256) },
        };
        _cipherSuiteToHashAlgorithmId = new Dictionary<StandardCipherSuite, HashingAlgorithmId>() {
            { StandardCipherSuite.TLS_AES_128_CCM_8_SHA256, HashingAlgorithmId.SHA256 },
            { StandardCipherSuite.TLS_AES_128_CCM_SHA256, HashingAlgorithmId.SHA256 },
            { StandardCipherSuite.TLS_AES_128_GCM_SHA256, HashingAlgorithmId.SHA256 },
            { StandardCipherSuite.TLS_AES_256_GCM_SHA384, HashingAlgorithmId.SHA384 },
            { StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256, HashingAlgorithmId.SHA256 },
        };
        _isDisposed = false;
    }

    /// <summary>
    /// An unknown suite raises a Tls13Exception with the suite in the message. For example,
    /// TLS_AES_256_GCM_SHA384 yields a SHA-384 service.
    /// </summary>
    public HashService CreateHashService(StandardCipherSuite cipherSuite) {
        ThrowIfDisposed();

        if(!_factories.TryGetValue(cipherSuite, out var factory)) {
            throw new Tls13Exception(StringFormatter.Format(UnsupportedCipherSuiteMessage, cipherSuite));
        }
        return factory();
    }

    public HashService CreateHashService(HashingAlgorithmId hahAlgorithmId) {
        ThrowIfDisposed();
        return new BufferedHashService(hahAlgorithmId, new HashingAlgorithm(hahAlgorithmId));
    }

    public bool IsCipherSuiteSupported(StandardCipherSuite cipherSuite) {
        ThrowIfDisposed();
        return _factories.ContainsKey(cipherSuite);
    }

    /// <summary>
    /// Returns a new instance on each call, and the caller owns and disposes it.
    /// </summary>
    public HashingAlgorithm CreateHashingAlgorithm(HashingAlgorithmId hashAlgorithmId) {
        ThrowIfDisposed();
        return createHashAlgorithm(hashAlgorithmId);
    }

    /// <summary>
    /// Uses the indexer, so a suite missing from the map raises KeyNotFoundException rather than
    /// Tls13Exception. Callers can check IsCipherSuiteSupported first.
    /// </summary>
    public HashingAlgorithmId GetHashAlgorithmIdForCipherSuite(StandardCipherSuite cipherSuite) {
        ThrowIfDisposed();
        return _cipherSuiteToHashAlgorithmId[cipherSuite];
    }

    public void Dispose() {
        if(!_isDisposed) {
            DisposeFactories(true);
            _isDisposed = true;
        }
    }

    /// <summary>
    /// Only clears the factory map. The suite-to-id map stays populated, but the disposed flag
    /// blocks every public method anyway.
    /// </summary>
    protected void DisposeFactories(bool disposing) {
        if(disposing) _factories.Clear();
    }

    protected virtual void ThrowIfDisposed() {
        if(_isDisposed) ExceptionHelper2.ThrowDisposed(GetType());
    }

    private static HashService createHashServiceWithHashAlgorithm(HashingAlgorithmId hashingAlgorithmId) {
        var hashAlgorithm = createHashAlgorithm(hashingAlgorithmId);
        return new BufferedHashService(hashingAlgorithmId, hashAlgorithm);
    }

    private static HashingAlgorithm createHashAlgorithm(HashingAlgorithmId hashingAlgorithmId) => new HashingAlgorithm(hashingAlgorithmId);
}
