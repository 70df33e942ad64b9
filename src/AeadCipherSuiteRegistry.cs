/*
 * Catalogs three TLS 1.3 AEAD suites (AES-128-GCM, AES-256-GCM, ChaCha20-Poly1305) with their key,
 * IV, tag and block sizes, and builds record encryptors and decryptors for them. Each public
 * creation overload asserts its key, takes the raw key bytes and forwards them to the protected
 * CreateEncryptor or CreateDecryptor. Those pick a factory delegate from a per-suite dictionary.
 * Overloads without TransformParameters first build them from the tag and block size tables, so
 * those tables and the factory dictionaries must stay keyed by the same suites. Dispose empties
 * the factory dictionaries and turns later public calls into the disposed path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13;

internal class AeadCipherSuiteRegistry : CipherSuiteProviderBase, IClientEncryptorProvider, IDecryptorFactory, IDisposable, ICipherSuiteCatalog, IAeadSizeProvider, IDefaultCipherFactory {
    /// <summary>
    /// Format string for the Tls13Exception thrown when a suite has no factory; {0} receives the
    /// suite value.
    /// </summary>
    private const string UnsupportedAeadMessage = "Unsupported AEAD in the CipherSuite: {0}";
    /// <summary>
    /// All six tables are filled in the constructor and never added to afterwards. Lookups through
    /// the indexer throw KeyNotFoundException for a suite missing from them, while the factory
    /// tables are checked with TryGetValue.
    /// </summary>
    private readonly Dictionary<StandardCipherSuite, TagLength> _authTagSizes;
    private readonly Dictionary<StandardCipherSuite, BlockLength> _blockSizes;
    private readonly Dictionary<StandardCipherSuite, Func<StandardCipherSuite, ByteSegment<byte>, TransformParameters, AeadDecryptor3>> _decryptorFactories;
    private readonly Dictionary<StandardCipherSuite, Func<StandardCipherSuite, ByteSegment<byte>, TransformParameters, AeadEncryptor3>> _encryptorFactories;
    private readonly Dictionary<StandardCipherSuite, ByteSize> _ivSizes;
    private readonly Dictionary<StandardCipherSuite, KeySize2> _keySizes;
    /// <summary>
    /// Set once by Dispose and read by EnsureNotDisposed.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Every suite gets block length 16, tag length 16 and IV size 12. The AES suites share one
    /// instance of each value, while ChaCha20-Poly1305 gets its own equal-valued ones.
    /// </summary>
    public AeadCipherSuiteRegistry() {
        BlockLength blockSize = new BlockLength(16);
        TagLength authTagSize = new TagLength(16);
        ByteSize ivSize = new ByteSize(12);
        // Key sizes are the only size that differs between suites: 128 for AES-128-GCM and 256 for
        // the other two.
        _keySizes = new Dictionary<StandardCipherSuite, KeySize2>() {
            { StandardCipherSuite.TlsAes128GcmSha256, new KeySize2(128) },
            { StandardCipherSuite.TlsAes256GcmSha384, new KeySize2(256) },
            { StandardCipherSuite.TlsChaCha20Poly1305Sha256, new KeySize2(256) }
        };
        // The two AES entries share one factory, and that factory does not use its suite argument,
        // so only the key bytes passed in distinguish AES-128 from AES-256.
        _encryptorFactories = new Dictionary<StandardCipherSuite, Func<StandardCipherSuite, ByteSegment<byte>, TransformParameters, AeadEncryptor3>>() {
                {StandardCipherSuite.TlsAes128GcmSha256, createAesGcmEncryptor},
                {StandardCipherSuite.TlsAes256GcmSha384, createAesGcmEncryptor},
                {StandardCipherSuite.TlsChaCha20Poly1305Sha256, createChaCha20PolyEncryptor}
            };
        _decryptorFactories = new Dictionary<StandardCipherSuite, Func<StandardCipherSuite, ByteSegment<byte>, TransformParameters, AeadDecryptor3>>() {
                {StandardCipherSuite.TlsAes128GcmSha256, createAesGcmDecryptor},
                {StandardCipherSuite.TlsAes256GcmSha384, createAesGcmDecryptor},
                {StandardCipherSuite.TlsChaCha20Poly1305Sha256, createChaCha20PolyDecryptor}
            };
        _blockSizes = new Dictionary<StandardCipherSuite, BlockLength>() {
                {StandardCipherSuite.TlsAes128GcmSha256, blockSize},
                {StandardCipherSuite.TlsAes256GcmSha384, blockSize},
                {StandardCipherSuite.TlsChaCha20Poly1305Sha256, new BlockLength(16)}
            };
        _authTagSizes = new Dictionary<StandardCipherSuite, TagLength>() {
                {StandardCipherSuite.TlsAes128GcmSha256, authTagSize},
                {StandardCipherSuite.TlsAes256GcmSha384, authTagSize},
                {StandardCipherSuite.TlsChaCha20Poly1305Sha256, new TagLength(16)}
            };
        _ivSizes = new Dictionary<StandardCipherSuite, ByteSize>() {
                {StandardCipherSuite.TlsAes128GcmSha256, ivSize},
                {StandardCipherSuite.TlsAes256GcmSha384, ivSize},
                {StandardCipherSuite.TlsChaCha20Poly1305Sha256, new ByteSize(12)}
            };
    }

    #region IAeadCipher
    public virtual KeySize2 GetKeySize(StandardCipherSuite cipherSuite) {
        EnsureNotDisposed();
        return _keySizes[cipherSuite];
    }

    /// <summary>
    /// Support is judged by the encryptor table alone, so a suite added there must also be added to
    /// the decryptor and size tables or later lookups throw.
    /// </summary>
    public virtual bool IsCipherSuiteSupported(StandardCipherSuite cipherSuite) {
        EnsureNotDisposed();
        return _encryptorFactories.ContainsKey(cipherSuite);
    }

    public virtual ByteSize GetIvSize(StandardCipherSuite cipherSuite) {
        EnsureNotDisposed();
        return _ivSizes[cipherSuite];
    }

    public virtual TagLength GetAuthTagSize(StandardCipherSuite cipherSuite) {
        EnsureNotDisposed();
        return _authTagSizes[cipherSuite];
    }

    /// <summary>
    /// ToArray copies the keys, so callers get a snapshot that the later Clear in ReleaseResources
    /// does not change.
    /// </summary>
    public virtual ByteSegment<StandardCipherSuite> GetSupportedCipherSuites() {
        EnsureNotDisposed();
        return _encryptorFactories.Keys.ToArray();
    }

    public virtual BlockLength GetBlockSize(StandardCipherSuite cipherSuite) {
        EnsureNotDisposed();
        return _blockSizes[cipherSuite];
    }
    #endregion IAeadCipher

    /// <summary>
    /// Repeat calls return at once, so resources are released a single time.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }

        ReleaseResources(true);
        _disposed = true;
    }

    #region IAeadCipher

    /// <summary>
    /// Client-key overloads assert the key through AssertSet and pass its Bytes. The Default
    /// variants do the same but return the concrete AeadEncryptor3 instead of the interface.
    /// </summary>
    public IRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        clientKey.AssertSet();
        return CreateEncryptor(cipherSuite, clientKey.Bytes, transformParameters);
    }

    public IRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey) {
        EnsureNotDisposed();
        clientKey.AssertSet();
        return CreateEncryptor(cipherSuite, clientKey.Bytes);
    }

    public AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        clientKey.AssertSet();
        return CreateEncryptor(cipherSuite, clientKey.Bytes, transformParameters);
    }

    public AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, CipherKey clientKey) {
        EnsureNotDisposed();
        clientKey.AssertSet();
        return CreateEncryptor(cipherSuite, clientKey.Bytes);
    }

    /// <summary>
    /// Server-key overloads differ from the client ones only in asserting through AssertValid and
    /// reading KeyBytes.
    /// </summary>
    public IServerRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateEncryptor(cipherSuite, serverKey.KeyBytes, transformParameters);
    }

    public IServerRecordEncryptor CreateEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateEncryptor(cipherSuite, serverKey.KeyBytes);
    }

    public AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateEncryptor(cipherSuite, serverKey.KeyBytes, transformParameters);
    }

    public AeadEncryptor3 CreateDefaultEncryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateEncryptor(cipherSuite, serverKey.KeyBytes);
    }

    public IReadKeySetter CreateDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        clientKey.AssertSet();
        return CreateDecryptor(cipherSuite, clientKey.Bytes, transformParameters);
    }

    /// <summary>
    /// This overload makes no disposal check itself; the protected two-argument CreateDecryptor it
    /// calls performs one, after AssertSet has already run.
    /// </summary>
    public IReadKeySetter CreateDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey) {
        clientKey.AssertSet();
        return CreateDecryptor(cipherSuite, clientKey.Bytes);
    }

    public AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        clientKey.AssertSet();
        return CreateDecryptor(cipherSuite, clientKey.Bytes, transformParameters);
    }

    /// <summary>
    /// As above, disposal is checked inside the protected CreateDecryptor, after the key assertion.
    /// </summary>
    public AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, CipherKey clientKey) {
        clientKey.AssertSet();
        return CreateDecryptor(cipherSuite, clientKey.Bytes);
    }

    public IReadCipher CreateDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateDecryptor(cipherSuite, serverKey.KeyBytes, transformParameters);
    }

    public IReadCipher CreateDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateDecryptor(cipherSuite, serverKey.KeyBytes);
    }

    public AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey, TransformParameters transformParameters) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateDecryptor(cipherSuite, serverKey.KeyBytes, transformParameters);
    }

    public AeadDecryptor3 CreateDefaultDecryptor(StandardCipherSuite cipherSuite, EncryptionKey serverKey) {
        EnsureNotDisposed();
        serverKey.AssertValid();
        return CreateDecryptor(cipherSuite, serverKey.KeyBytes);
    }

    /// <summary>
    /// Creates the encryptor for the given symmetric cipher suite.
    /// </summary>
    /// <param name="cipherSuite">The cipher suite for encryption an payload.</param> 
    /// <param name="key">The symmetric key or pseudorandom data used to derive encryption key for the cipher.</param>
    /// <param name="transformParameters">Parameters for the tag and padding lengths.</param>
    protected virtual AeadEncryptor3 CreateEncryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key, TransformParameters transformParameters) {
        Func<StandardCipherSuite, ByteSegment<byte>, TransformParameters, AeadEncryptor3> encryptorFactory;

        // An unknown suite lands here, and so does any suite once ReleaseResources has cleared the
        // table. The suite is formatted into UnsupportedAeadMessage through StringFormatter.xhg.
        if (!_encryptorFactories.TryGetValue(cipherSuite, out encryptorFactory)) {
            throw new Tls13Exception(StringFormatter.xhg(UnsupportedAeadMessage, cipherSuite));
        }

        return encryptorFactory(cipherSuite, key, transformParameters);
    }

    /// <summary>
    /// Creates the encryptor for the given symmetric cipher suite.
    /// </summary>
    /// <param name="cipherSuite">The cipher suite for encryption an payload.</param> 
    /// <param name="key">The symmetric key or pseudorandom data used to derive encryption key for the cipher.</param>
    protected AeadEncryptor3 CreateEncryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key) {
        // createTransformParams calls GetAuthTagSize, which also performs the disposal check this
        // overload does not make itself.
        var transformParams = createTransformParams(cipherSuite);
        return CreateEncryptor(cipherSuite, key, transformParams);
    }

    /// <summary>
    /// Creates the decryptor for the given symmetric cipher suite.
    /// </summary>
    /// <param name="cipherSuite">The symmetric cipher suite of the incoming payload.</param>
    /// <param name="key">The symmetric key or pseudorandom data used to derive encryption key for the cipher.</param>
    /// <param name="transformParameters">Parameters for the tag and padding lengths.</param>
    protected virtual AeadDecryptor3 CreateDecryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key, TransformParameters transformParameters) {
        Func<StandardCipherSuite, ByteSegment<byte>, TransformParameters, AeadDecryptor3> decryptorFactory;

        // Mirrors the encryptor lookup, using the separate decryptor table.
        if (!_decryptorFactories.TryGetValue(cipherSuite, out decryptorFactory)) {
            throw new Tls13Exception(StringFormatter.xhg(UnsupportedAeadMessage, cipherSuite));
        }

        return decryptorFactory(cipherSuite, key, transformParameters);
    }

    /// <summary>
    /// Creates the decryptor for the given symmetric cipher suite.
    /// </summary>
    /// <param name="cipherSuite">The symmetric cipher suite of the incoming payload.</param>
    /// <param name="key">The symmetric key or pseudorandom data used to derive encryption key for the cipher.</param>
    protected virtual AeadDecryptor3 CreateDecryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key) {
        EnsureNotDisposed();
        var transformParams = createTransformParams(cipherSuite);
        return CreateDecryptor(cipherSuite, key, transformParams);
    }
    #endregion IAeadCipher

    /// <summary>
    /// Releases unmanaged and optionally managed resources
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
    /// </param>
    protected void ReleaseResources(bool disposing) {
        // With disposing false nothing is released. Only the factory tables are cleared; the size
        // tables stay filled.
        if (!disposing) {
            return;
        }

        // if disposing, the encryptor and decryptor factories are cleared
        _encryptorFactories.Clear();
        _decryptorFactories.Clear();
    }

    /// <summary>
    /// Returns when not disposed. Otherwise it hands the runtime type to
    /// ExceptionHelper2.ThrowDisposed, so a subclass is reported under its own type.
    /// </summary>
    protected virtual void EnsureNotDisposed() {

        if (_disposed == false) {
            return;
        }
        ExceptionHelper2.ThrowDisposed(GetType());
    }

    /// <summary>
    /// Example: for TlsAes256GcmSha384 this yields TransformParameters with tag 16 and block 16. An
    /// unsupported suite throws KeyNotFoundException from the size tables before any factory
    /// lookup.
    /// </summary>
    private TransformParameters createTransformParams(StandardCipherSuite cipherSuite) {
        var authTagSize = GetAuthTagSize(cipherSuite);
        var blockSize = GetBlockSize(cipherSuite);

        return new TransformParameters(authTagSize, blockSize);
    }

    /// <summary>
    /// Both AES factories pass the key's ogg() result, together with the block and tag lengths from
    /// transformParameters, to AesGcmRecordCiphers and wrap what comes back.
    /// </summary>
    private static AeadDecryptor3 createAesGcmDecryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key, TransformParameters transformParameters) =>
        new AeadDecryptor3(AesGcmRecordCiphers.CreateDecryptor(key.ogg(), transformParameters.BlockLength, transformParameters.TagLength));

    private static AeadEncryptor3 createAesGcmEncryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key, TransformParameters transformParameters) =>
        new AeadEncryptor3(AesGcmRecordCiphers.CreateEncryptor(key.ogg(), transformParameters.BlockLength, transformParameters.TagLength));

    /// <summary>
    /// The ChaCha20-Poly1305 factories build their wrapped object from the key's ogg() result
    /// alone; neither the suite nor transformParameters reaches it.
    /// </summary>
    private static AeadEncryptor3 createChaCha20PolyEncryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key, TransformParameters transformParameters) =>
        new AeadEncryptor3(new Block16Buffer(key.ogg()));

    private static AeadDecryptor3 createChaCha20PolyDecryptor(StandardCipherSuite cipherSuite, ByteSegment<byte> key, TransformParameters transformParameters) =>
        new AeadDecryptor3(new VariableBuffer(key.ogg()));
}
