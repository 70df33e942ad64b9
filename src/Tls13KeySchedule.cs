/*
 * Runs the TLS 1.3 style key schedule, turning a pre-shared key, key-exchange material and
 * transcript hashes into traffic secrets, AEAD write keys, IVs and ready ciphers. Each public
 * method takes the previous TrafficKeyState view and returns a new one, so callers thread state
 * through early data, handshake and application stages and then key updates. Each stage derives
 * its base secret from the previous base secret via the "derived" label, then client and server
 * traffic secrets via labels. The two injected providers supply the cipher factories and sizes and
 * the shared-secret deriver.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Net.Tls13.CryptoServices.KeySchedule;
using Rebex.Security.Cryptography;

internal sealed class Tls13KeySchedule : IKeyScheduleService, IDisposable
{
    /// <summary>
    /// Passed as the MacAlgorithm when the handshake secret is derived through a key-exchange
    /// deriver in Calculate.
    /// </summary>
    private const string HmacAlgorithmName = "HMAC";

    /// <summary>
    /// Supplies key and IV sizes for a cipher suite and builds every AEAD encryptor and decryptor;
    /// it is handed to the Create helpers under each of the interfaces they expect.
    /// </summary>
    [NotNull]
    private readonly CipherSuiteProviderBase tlsAeadTransformProvider;
    /// <summary>
    /// Creates the per-group deriver that combines the local private key with the peer public key
    /// in Calculate.
    /// </summary>
    [NotNull]
    private readonly IHandshakeSecretDeriverProvider handshakeSecretDeriverProvider;

    /// <summary>
    /// Only read by ThrowOnDisposed; no public method checks it.
    /// </summary>
    private bool disposed = false;

    #region public methods
    /// <summary>
    /// Both providers are required; a null argument throws before any field is set.
    /// </summary>
    public Tls13KeySchedule(IHandshakeSecretDeriverProvider handshakeSecretDeriverProvider, CipherSuiteProviderBase tlsAeadTransformProvider)
    {
        if (handshakeSecretDeriverProvider == null)
            throw new ArgumentNullException(nameof(handshakeSecretDeriverProvider));

        if (tlsAeadTransformProvider == null)
            throw new ArgumentNullException(nameof(tlsAeadTransformProvider));

        this.handshakeSecretDeriverProvider = handshakeSecretDeriverProvider;
        this.tlsAeadTransformProvider = tlsAeadTransformProvider;
    }

    /// <summary>
    /// Starts a schedule for a pre-shared key: it computes the early base secret, the client early
    /// traffic secret and the binder key, but builds no ciphers, so the returned view has neither
    /// encryptor nor decryptor.
    /// </summary>
    public TrafficKeyStateBase DeriveEarlyDataSecrets(EndPointRole role, HkdfSalt psk, HashService hashService, RecordCounter recordCounter = null)
    {
        // The default EndPointRole value is rejected, so the role must be set to Client or Server
        // explicitly.
        if (role == default(EndPointRole))
        {
            throw new ArgumentException(nameof(role));
        }

        if (!psk.IsInitialized)
        {
            throw new ArgumentException(nameof(psk));
        }

        if (hashService == null)
        {
            throw new ArgumentNullException(nameof(hashService));
        }

        OptionalInt hashSizeInBytes = hashService.HashSize;
        PreBaseSecret initialSecret = PreBaseSecret.Empty(hashService.HashingAlgorithmId);
        ByteSegment<byte> pskBytes = psk.Key;
        // An empty key falls back to the algorithm's hash-size placeholder as salt; any non-empty
        // key is itself used as the salt, with the empty PreBaseSecret as input.
        HkdfSalt salt = pskBytes.IsEmpty ? new HkdfSalt(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(hashService.HashingAlgorithmId)) : psk;

        // The extract output length is the hash size, so with a 32-byte hash the early base secret
        // is 32 bytes.
        BaseSecret earlySecret = new BaseSecret(Hkdf.Extract((ByteSegment<byte>)initialSecret, salt, (int)hashSizeInBytes, hashService.HashingAlgorithmId), hashSizeInBytes);
        // The client early traffic secret uses the current transcript hash, so hashService must
        // already hold the messages it should cover.
        ClientSecret clientEarlyTrafficSecret = new ClientSecret(KeySchedule2.DeriveSecret((Secret)earlySecret, Tls13Labels.ClientEarlyTrafficLabel, hashService.Hash, hashService.HashingAlgorithmId), hashSizeInBytes);
        // The binder key is taken over the hash of empty input, so it does not depend on the
        // transcript.
        BinderSecret binderKey = new BinderSecret(KeySchedule2.DeriveSecret((Secret)earlySecret, Tls13Labels.ResumptionBinderLabel, hashService.EmptyHash, hashService.HashingAlgorithmId), hashSizeInBytes);

        // The binder key goes into the slot later read as HandshakeSecret; there is no server
        // secret and no resumption secret yet.
        var secrets = new TrafficSecrets(earlySecret, clientEarlyTrafficSecret, default(ServerSecret), binderKey, default(ResumptionSecret));

        // Cipher suite is left default here, so the later handshake call must supply the real one.
        return new TrafficKeyState(
            role,
            KeyScheduleType.EarlyData,
            Optional<AeadEncryptor3>.None,
            Optional<AeadDecryptor3>.None,
            secrets,
            hashService.HashingAlgorithmId,
            default(StandardCipherSuite),
            recordCounter).CreateView();
    }

    /// <summary>
    /// Adds the resumption master secret to an existing application state without touching keys,
    /// ciphers or counters.
    /// </summary>
    public TrafficKeyStateBase DeriveApplicationSecrets(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService)
    {
        Guard(lastKeyScheduleResult, hashService);

        // Only an Application state is accepted, since the resumption secret is derived from the
        // application base secret and the final transcript hash.
        if (lastKeyScheduleResult.ScheduleType != KeyScheduleType.Application)
            throw new ArgumentException(nameof(lastKeyScheduleResult));

        TrafficSecrets lastSecrets = lastKeyScheduleResult.KeyScheduleSecrets;

        ResumptionSecret resumptionMasterSecret = new ResumptionSecret(KeySchedule2.DeriveSecret((Secret)lastSecrets.BaseSecret, Tls13Labels.ResumptionMasterLabel, hashService.Hash, hashService.HashingAlgorithmId), hashService.HashSize);

        // Every other secret is copied unchanged; only the last slot is replaced.
        var secrets = new TrafficSecrets(lastSecrets.BaseSecret, lastSecrets.ClientSecret, lastSecrets.ServerSecret, lastSecrets.HandshakeSecret, resumptionMasterSecret);

        return new TrafficKeyState(
            lastKeyScheduleResult.EndPointRole,
            KeyScheduleType.Application,
            lastKeyScheduleResult.Encryptor,
            lastKeyScheduleResult.Decryptor,
            secrets,
            lastKeyScheduleResult.HashingAlgorithmId,
            lastKeyScheduleResult.CipherSuite,
            lastKeyScheduleResult.RecordCounter).CreateView();
    }

    /// <summary>
    /// Same derivation as the full variant, but marks the result HandshakeLimited so one
    /// direction's cipher is parked as inactive until ToHandshakeSecrets enables it.
    /// </summary>
    public TrafficKeyStateBase GenerateLimitedHandshakeSecrets(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService, Optional<KeyMaterial2> privatePublicKeyPair, NamedGroup2? namedGroup, StandardCipherSuite cipherSuite)
    {
        return DeriveHandshakeSecretsCommon(lastKeyScheduleResult, hashService, privatePublicKeyPair, namedGroup, cipherSuite, KeyScheduleType.HandshakeLimited);
    }

    public TrafficKeyStateBase GenerateFullHandshakeSecrets(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService, Optional<KeyMaterial2> privatePublicKeyPair, NamedGroup2? namedGroup, StandardCipherSuite cipherSuite)
    {
        return DeriveHandshakeSecretsCommon(lastKeyScheduleResult, hashService, privatePublicKeyPair, namedGroup, cipherSuite, KeyScheduleType.Handshake);
    }

    /// <summary>
    /// Server-only merge: the result encrypts with the application encryptor while still decrypting
    /// with the handshake decryptor, and keeps appSecrets as NextSchedule so
    /// GetApplicationSecretsEncryptor can retrieve it later.
    /// </summary>
    public TrafficKeyStateBase CreateMasterSecrets(TrafficKeyStateBase handshakeSecrets, TrafficKeyStateBase appSecrets)
    {
        if (handshakeSecrets == null)
            throw new ArgumentNullException(nameof(handshakeSecrets));

        if (appSecrets == null)
            throw new ArgumentNullException(nameof(appSecrets));

        // Both inputs must be server-side states of the expected stages; a client state or wrong
        // stage throws ArgumentException.
        if (handshakeSecrets.ScheduleType != KeyScheduleType.Handshake || handshakeSecrets.EndPointRole != EndPointRole.Server)
            throw new ArgumentException(nameof(handshakeSecrets));

        if (appSecrets.ScheduleType != KeyScheduleType.Application || appSecrets.EndPointRole != EndPointRole.Server)
            throw new ArgumentException(nameof(appSecrets));

        // The write counter is carried over from the application state while the rest of the
        // counter comes from the handshake state.
        var result = new TrafficKeyState(
            handshakeSecrets.EndPointRole,
            KeyScheduleType.FinalApplication,
            appSecrets.Encryptor,
            handshakeSecrets.Decryptor,
            Optional<AeadEncryptor3>.None,
            Optional<AeadDecryptor3>.None,
            handshakeSecrets.KeyScheduleSecrets,
            handshakeSecrets.HashingAlgorithmId,
            handshakeSecrets.CipherSuite,
            (Optional<TrafficKeyStateBase>)appSecrets,
            handshakeSecrets.RecordCounter.WithCounters(null, appSecrets.RecordCounter.WriteRecordCount, null));

        // Called on the merged result after construction, once the application encryptor has been
        // placed in it.
        result.DetachEncryptor();

        return result;
    }

    /// <summary>
    /// Promotes a HandshakeLimited state to a full Handshake state; a state already of type
    /// Handshake is returned as is.
    /// </summary>
    public TrafficKeyStateBase ToHandshakeSecrets(TrafficKeyStateBase lastKeyScheduleResult)
    {
        if (lastKeyScheduleResult == null)
        {
            throw new ArgumentNullException(nameof(lastKeyScheduleResult));
        }

        if (lastKeyScheduleResult.ScheduleType != KeyScheduleType.HandshakeLimited && lastKeyScheduleResult.ScheduleType != KeyScheduleType.Handshake)
        {
            throw new ArgumentException(nameof(lastKeyScheduleResult));
        }

        // Returning the same instance avoids rebuilding ciphers or cloning the counter when
        // nothing is inactive.
        if (lastKeyScheduleResult.ScheduleType == KeyScheduleType.Handshake)
        {
            return lastKeyScheduleResult;
        }

        // A limited client keeps its encryptor inactive and a limited server keeps its decryptor
        // inactive, so each role activates the parked object and keeps the other one active.
        bool isClient = lastKeyScheduleResult.EndPointRole == EndPointRole.Client;
        TrafficSecrets lastSecrets = lastKeyScheduleResult.KeyScheduleSecrets;

        // Binder and resumption slots are reset to default, and the counter is cloned rather than
        // shared with the previous state.
        return new TrafficKeyState(
            lastKeyScheduleResult.EndPointRole,
            KeyScheduleType.Handshake,
            isClient ? lastKeyScheduleResult.InactiveEncryptor : lastKeyScheduleResult.Encryptor,
            isClient ? lastKeyScheduleResult.Decryptor : lastKeyScheduleResult.InactiveDecryptor,
            new TrafficSecrets(lastSecrets.BaseSecret, lastSecrets.ClientSecret, lastSecrets.ServerSecret, default(BinderSecret), default(ResumptionSecret)),
            lastKeyScheduleResult.HashingAlgorithmId,
            lastKeyScheduleResult.CipherSuite,
            lastKeyScheduleResult.RecordCounter.Clone()).CreateView();
    }

    /// <summary>
    /// Moves from the handshake stage to the application stage: derive from the handshake base
    /// secret, extract a new base secret, then derive both application traffic secrets and ciphers.
    /// </summary>
    public TrafficKeyStateBase DeriveApplicationKeySchedule(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService)
    {
        Guard(lastKeyScheduleResult, hashService);

        // The "derived" step uses the hash of empty input, not the transcript.
        PreBaseSecret derivedSecret = DeriveSecret(lastKeyScheduleResult.KeyScheduleSecrets.BaseSecret, hashService);

        // The placeholder salt is sized to the hash algorithm, and the output length equals the
        // hash size.
        BaseSecret baseSecret = new BaseSecret(Hkdf.Extract((ByteSegment<byte>)derivedSecret, new HkdfSalt(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(hashService.HashingAlgorithmId)), (int)hashService.HashSize, hashService.HashingAlgorithmId), hashService.HashSize);

        // The cipher suite is carried over from the previous state, so the handshake state must
        // hold the negotiated suite.
        return CreateKeyScheduleResult(lastKeyScheduleResult, KeyScheduleType.Application, hashService, lastKeyScheduleResult.CipherSuite, baseSecret, Tls13Labels.ClientApplicationTrafficLabel, Tls13Labels.ServerApplicationTrafficLabel);
    }

    /// <summary>
    /// Key update for both directions: each traffic secret is expanded with the update label, empty
    /// context and hash-size length, then new keys, IVs and ciphers are built and counters reset to
    /// zero.
    /// </summary>
    public TrafficKeyStateBase UpdateTrafficKeys(TrafficKeyStateBase lastKeyScheduleResult)
    {
        TrafficSecrets lastSecrets = lastKeyScheduleResult.KeyScheduleSecrets;

        // The hash size comes from the state's algorithm id because no HashService is passed in;
        // the null argument is not checked here.
        ClientSecret clientTrafficSecret = ExpandTrafficUpdateLabel(lastSecrets.ClientSecret, lastKeyScheduleResult.HashingAlgorithmId);
        ServerSecret serverTrafficSecret = ExpandTrafficUpdateLabel(lastSecrets.ServerSecret, lastKeyScheduleResult.HashingAlgorithmId);

        // The base secret is kept; only the traffic secrets and everything derived from them
        // change.
        return GenerateCalculationResultWithServerClientKeys(lastKeyScheduleResult, KeyScheduleType.Application, lastKeyScheduleResult.CipherSuite, lastSecrets.BaseSecret, clientTrafficSecret, serverTrafficSecret);
    }

    /// <summary>
    /// Refreshes only the sending side of this endpoint: the new state takes the updated encryptor
    /// and client secret but keeps the previous decryptor and server secret.
    /// </summary>
    public TrafficKeyStateBase UpdateClientTrafficKeys(TrafficKeyStateBase lastKeyScheduleResult)
    {
        var result = UpdateTrafficKeys(lastKeyScheduleResult);

        // NextSchedule is null and the record counter is narrowed with ForReadSide, unlike the
        // full update which resets both counters.
        var mewResult = new TrafficKeyState(
            result.EndPointRole,
            result.ScheduleType,
            result.Encryptor,
            lastKeyScheduleResult.Decryptor,
            Optional<AeadEncryptor3>.None,
            Optional<AeadDecryptor3>.None,
            new TrafficSecrets(
                lastKeyScheduleResult.KeyScheduleSecrets.BaseSecret,
                result.KeyScheduleSecrets.ClientSecret,
                lastKeyScheduleResult.KeyScheduleSecrets.ServerSecret,
                lastKeyScheduleResult.KeyScheduleSecrets.HandshakeSecret,
                lastKeyScheduleResult.KeyScheduleSecrets.ApplicationSecret),
            lastKeyScheduleResult.HashingAlgorithmId,
            lastKeyScheduleResult.CipherSuite,
            (Optional<TrafficKeyStateBase>)(TrafficKeyStateBase)null,
            lastKeyScheduleResult.RecordCounter.ForReadSide()).CreateView();

        // Each reused cipher is detached from the state it came from: the old decryptor from
        // lastKeyScheduleResult and the new encryptor from result.
        lastKeyScheduleResult.DetachDecryptor();
        result.DetachEncryptor();

        return mewResult;
    }

    /// <summary>
    /// Mirror of UpdateClientTrafficKeys: keeps the previous encryptor and client secret and takes
    /// the updated decryptor and server secret.
    /// </summary>
    public TrafficKeyStateBase UpdateServerTrafficKeys(TrafficKeyStateBase lastKeyScheduleResult)
    {
        var result = UpdateTrafficKeys(lastKeyScheduleResult);

        var mewResult = new TrafficKeyState(
            result.EndPointRole,
            result.ScheduleType,
            lastKeyScheduleResult.Encryptor,
            result.Decryptor,
            Optional<AeadEncryptor3>.None,
            Optional<AeadDecryptor3>.None,
            new TrafficSecrets(
                lastKeyScheduleResult.KeyScheduleSecrets.BaseSecret,
                lastKeyScheduleResult.KeyScheduleSecrets.ClientSecret,
                result.KeyScheduleSecrets.ServerSecret,
                lastKeyScheduleResult.KeyScheduleSecrets.HandshakeSecret,
                lastKeyScheduleResult.KeyScheduleSecrets.ApplicationSecret),
            lastKeyScheduleResult.HashingAlgorithmId,
            lastKeyScheduleResult.CipherSuite,
            (Optional<TrafficKeyStateBase>)(TrafficKeyStateBase)null,
            lastKeyScheduleResult.RecordCounter.ForWriteSide()).CreateView();

        // The previous encryptor and the new decryptor are detached from their source states after
        // being placed in mewResult.
        lastKeyScheduleResult.DetachEncryptor();
        result.DetachDecryptor();

        return mewResult;
    }

    /// <summary>
    /// Retrieves the application state stored as NextSchedule by CreateMasterSecrets.
    /// </summary>
    public TrafficKeyStateBase GetApplicationSecretsEncryptor(TrafficKeyStateBase handshakeSecretsWithAppSecretsEncryptor)
    {
        if (handshakeSecretsWithAppSecretsEncryptor == null)
            throw new ArgumentNullException(nameof(handshakeSecretsWithAppSecretsEncryptor));

        // The input must be FinalApplication and its NextSchedule must be present and of type
        // Application; otherwise ArgumentException is thrown before GetValue is called.
        if (handshakeSecretsWithAppSecretsEncryptor.ScheduleType != KeyScheduleType.FinalApplication || handshakeSecretsWithAppSecretsEncryptor.NextSchedule.IsNone || handshakeSecretsWithAppSecretsEncryptor.NextSchedule.GetValue().ScheduleType != KeyScheduleType.Application)
            throw new ArgumentException(nameof(handshakeSecretsWithAppSecretsEncryptor));

        return handshakeSecretsWithAppSecretsEncryptor.NextSchedule.GetValue();
    }
    #endregion

    /// <summary>
    /// Only sets the flag; no fields are released, and repeated calls return early.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
    }

    #region private methods
    /// <summary>
    /// Because of the Conditional attribute, calls to this method are compiled only in builds that
    /// define DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    private void ThrowOnDisposed()
    {
        if (disposed)
        {
            ExceptionHelper2.ThrowDisposed(GetType());
        }
    }

    /// <summary>
    /// The update uses the update label with an empty context, and the new secret has the same
    /// length as the hash, for example 48 bytes with a 48-byte hash.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ClientSecret ExpandTrafficUpdateLabel(ClientSecret applicationClientTrafficSecret, HashingAlgorithmId hashingAlgorithmId)
    {
        var hashSizeInBytes = HashingAlgorithmIdExtensions.GetHashSizeInBytes(hashingAlgorithmId);
        return new ClientSecret(KeySchedule2.ExpandLabel((Secret)applicationClientTrafficSecret, Tls13Labels.TrafficUpdateLabel, new LabelContext(ByteSegment<byte>.Empty), (int)hashSizeInBytes, hashingAlgorithmId), hashSizeInBytes);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ServerSecret ExpandTrafficUpdateLabel(ServerSecret applicationServerTrafficSecret, HashingAlgorithmId hashingAlgorithmId)
    {
        var hashSizeInBytes = HashingAlgorithmIdExtensions.GetHashSizeInBytes(hashingAlgorithmId);
        return new ServerSecret(KeySchedule2.ExpandLabel((Secret)applicationServerTrafficSecret, Tls13Labels.TrafficUpdateLabel, new LabelContext(ByteSegment<byte>.Empty), (int)hashSizeInBytes, hashingAlgorithmId), hashSizeInBytes);
    }

    /// <summary>
    /// Shared null checks for the previous state and the hash service.
    /// </summary>
    private static void Guard(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService)
    {
        if (lastKeyScheduleResult == null)
        {
            throw new ArgumentNullException(nameof(lastKeyScheduleResult));
        }

        if (hashService == null)
        {
            throw new ArgumentNullException(nameof(hashService));
        }
    }

    /// <summary>
    /// Derives client and server traffic secrets from the new base secret and the current
    /// transcript hash, then hands off to build keys and ciphers.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private TrafficKeyStateBase CreateKeyScheduleResult(TrafficKeyStateBase lastKeyScheduleResult, KeyScheduleType keyScheduleType,
        HashService hashService, StandardCipherSuite cipherSuite, BaseSecret newBaseSecret, TlsLabel clientLabel, TlsLabel serverLabel)
    {
        var hashSizeInBytes = hashService.HashSize;

        var clientTrafficSecret = new ClientSecret(KeySchedule2.DeriveSecret((Secret)newBaseSecret, clientLabel, hashService.Hash, hashService.HashingAlgorithmId), hashSizeInBytes);
        var serverTrafficSecret = new ServerSecret(KeySchedule2.DeriveSecret((Secret)newBaseSecret, serverLabel, hashService.Hash, hashService.HashingAlgorithmId), hashSizeInBytes);

        return GenerateCalculationResultWithServerClientKeys(lastKeyScheduleResult, keyScheduleType, cipherSuite, newBaseSecret, clientTrafficSecret, serverTrafficSecret);
    }

    /// <summary>
    /// Builds the full state from a base secret and two traffic secrets: key and IV for each side
    /// via ExpandLabel, one encryptor for this endpoint's sending side and one decryptor for the
    /// peer's side.
    /// </summary>
    private TrafficKeyStateBase GenerateCalculationResultWithServerClientKeys(TrafficKeyStateBase lastKeyScheduleResult, KeyScheduleType keyScheduleType, StandardCipherSuite cipherSuite, BaseSecret newBaseSecret, ClientSecret clientTrafficSecret, ServerSecret serverTrafficSecret)
    {
        // Sizes come from the cipher suite, so the same traffic secret yields a key of whatever
        // length the suite needs.
        KeySize2 keySize = tlsAeadTransformProvider.GetKeySize(cipherSuite);
        ByteSize ivSize = tlsAeadTransformProvider.GetIvSize(cipherSuite);

        var hashingAlgorithmId = lastKeyScheduleResult.HashingAlgorithmId;

        // Both sides' keys are derived every time, because each endpoint needs its own write key
        // and the peer's key for decryption.
        CipherKey clientWriteKey = GenerateClientWriteKey(clientTrafficSecret, keySize, hashingAlgorithmId);
        EncryptionKey serverWriteKey = GenerateServerWriteKey(serverTrafficSecret, keySize, hashingAlgorithmId);

        InitVector clientIv = GenerateClientIv(clientTrafficSecret, ivSize, hashingAlgorithmId);
        ImportedKey serverIv = GenerateServerIv(serverTrafficSecret, ivSize, hashingAlgorithmId);

        EndPointRole role = lastKeyScheduleResult.EndPointRole;
        bool isClient = role == EndPointRole.Client;

        // A client encrypts with client keys and decrypts with server keys; a server does the
        // reverse.
        AeadEncryptor3 encryptor = isClient
            ? CreateClientEncryptor(tlsAeadTransformProvider, cipherSuite, clientWriteKey, clientIv)
            : CreateServerEncryptor(tlsAeadTransformProvider, cipherSuite, serverWriteKey, serverIv);
        AeadDecryptor3 decryptor = isClient
            ? CreateServerDecryptor(tlsAeadTransformProvider, cipherSuite, serverWriteKey, serverIv)
            : CreateClientDecryptor(tlsAeadTransformProvider, cipherSuite, clientWriteKey, clientIv);

        // In a HandshakeLimited schedule a client's encryptor and a server's decryptor are both
        // built but stored in the inactive slots.
        bool encryptorInactive = isClient && keyScheduleType == KeyScheduleType.HandshakeLimited;
        bool decryptorInactive = !isClient && keyScheduleType == KeyScheduleType.HandshakeLimited;

        TrafficSecrets lastSecrets = lastKeyScheduleResult.KeyScheduleSecrets;

        // The handshake and application slots are copied from the previous state, NextSchedule is
        // null, and read and write counters restart at zero.
        var result = new TrafficKeyState(
            role,
            keyScheduleType,
            encryptorInactive ? Optional<AeadEncryptor3>.None : OptionalFactory.Some<AeadEncryptor3>(encryptor),
            decryptorInactive ? Optional<AeadDecryptor3>.None : OptionalFactory.Some<AeadDecryptor3>(decryptor),
            encryptorInactive ? OptionalFactory.Some<AeadEncryptor3>(encryptor) : Optional<AeadEncryptor3>.None,
            decryptorInactive ? OptionalFactory.Some<AeadDecryptor3>(decryptor) : Optional<AeadDecryptor3>.None,
            new TrafficSecrets(
                newBaseSecret,
                clientTrafficSecret,
                serverTrafficSecret,
                lastSecrets.HandshakeSecret,
                lastSecrets.ApplicationSecret),
            hashingAlgorithmId,
            cipherSuite,
            (Optional<TrafficKeyStateBase>)(TrafficKeyStateBase)null,
            lastKeyScheduleResult.RecordCounter.WithCounters(0ul, 0ul, null)).CreateView();

        return result;
    }

    /// <summary>
    /// Each Create helper builds a cipher from the write key and then sets the IV on it through
    /// SetKey.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static AeadDecryptor3 CreateServerDecryptor(IDefaultCipherFactory serverDecryptorProvider, StandardCipherSuite cipherSuite, EncryptionKey serverWriteKey, ImportedKey serverIv)
    {
        AeadDecryptor3 decryptor = serverDecryptorProvider.CreateDefaultDecryptor(cipherSuite, serverWriteKey);
        decryptor.SetKey(serverIv);
        return decryptor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static AeadDecryptor3 CreateClientDecryptor(IAeadSizeProvider clientDecryptorProvider, StandardCipherSuite cipherSuite, CipherKey clientWriteKey, InitVector clientIv)
    {
        AeadDecryptor3 decryptor = clientDecryptorProvider.CreateDefaultDecryptor(cipherSuite, clientWriteKey);
        decryptor.SetKey(clientIv);
        return decryptor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static AeadEncryptor3 CreateServerEncryptor(ICipherSuiteCatalog serverEncryptorProvider, StandardCipherSuite cipherSuite, EncryptionKey serverWriteKey, ImportedKey serverIv)
    {
        AeadEncryptor3 encryptor = serverEncryptorProvider.CreateDefaultEncryptor(cipherSuite, serverWriteKey);
        encryptor.SetKey(serverIv);
        return encryptor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static AeadEncryptor3 CreateClientEncryptor(IClientEncryptorProvider clientEncryptorProvider, StandardCipherSuite cipherSuite, CipherKey clientWriteKey, InitVector clientIv)
    {
        AeadEncryptor3 encryptor = clientEncryptorProvider.CreateDefaultEncryptor(cipherSuite, clientWriteKey);
        encryptor.SetKey(clientIv);
        return encryptor;
    }

    /// <summary>
    /// IV bytes come from ExpandLabel with the IV label and are wrapped with the same size that was
    /// requested.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ImportedKey GenerateServerIv(ServerSecret serverTrafficSecret, ByteSize ivSize, HashingAlgorithmId hashingAlgorithmId) => new ImportedKey(GenerateIv((Secret)serverTrafficSecret, hashingAlgorithmId, ivSize), ivSize);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static InitVector GenerateClientIv(ClientSecret clientTrafficSecret, ByteSize ivSize, HashingAlgorithmId hashingAlgorithmId) => new InitVector(GenerateIv((Secret)clientTrafficSecret, hashingAlgorithmId, ivSize), ivSize);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static EncryptionKey GenerateServerWriteKey(ServerSecret serverTrafficSecret, KeySize2 keySize, HashingAlgorithmId hashingAlgorithmId) => new EncryptionKey(GenerateKey((Secret)serverTrafficSecret, hashingAlgorithmId, keySize), keySize);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private CipherKey GenerateClientWriteKey(ClientSecret clientTrafficSecret, KeySize2 keySize, HashingAlgorithmId hashingAlgorithmId) => new CipherKey(GenerateKey((Secret)clientTrafficSecret, hashingAlgorithmId, keySize), keySize);

    /// <summary>
    /// Output length equals ivSize, for example 12 bytes when the provider reports a 12-byte IV.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ByteSegment<byte> GenerateIv(Secret trafficSecret, HashingAlgorithmId hashingAlgorithmId, ByteSize ivSize) => (ByteSegment<byte>)KeySchedule2.ExpandLabel(trafficSecret, Tls13Labels.IvLabel, new LabelContext(ByteSegment<byte>.Empty), (int)ivSize, hashingAlgorithmId);

    /// <summary>
    /// Output length is the key size in bytes, for example 32 bytes when the provider reports a
    /// 32-byte key.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ByteSegment<byte> GenerateKey(Secret trafficSecret, HashingAlgorithmId hashingAlgorithmId, KeySize2 keySize) => (ByteSegment<byte>)KeySchedule2.ExpandLabel(trafficSecret, Tls13Labels.KeyLabel, new LabelContext(ByteSegment<byte>.Empty), keySize.KeySizeInBytes, hashingAlgorithmId);

    /// <summary>
    /// Derive-Secret with the "derived" label over the empty hash, producing a hash-sized secret
    /// that seeds the next stage.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static PreBaseSecret DeriveSecret(BaseSecret initializationalSecret, HashService hashService) => new PreBaseSecret(KeySchedule2.DeriveSecret((Secret)initializationalSecret, Tls13Labels.DerivedLabel, hashService.EmptyHash, hashService.HashingAlgorithmId), hashService.HashSize);

    /// <summary>
    /// Used when there is no key pair: extracts with the hash-size placeholder as salt, giving a
    /// hash-sized secret.
    /// </summary>
    private static Secret DeriveHandshakeSecret(HashService hashService, PreBaseSecret initializationalSecret) => (Secret)Hkdf.Extract((ByteSegment<byte>)initializationalSecret, new HkdfSalt(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(hashService.HashingAlgorithmId)), (int)hashService.HashSize, hashService.HashingAlgorithmId);

    /// <summary>
    /// The deriver is disposed when this method returns, after DeriveSharedKey has produced the
    /// secret.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Secret Calculate(HashService hashService, KeyMaterial2 privatePublicKeyPair, NamedGroup2 namedGroup, PreBaseSecret initializationalSecret)
    {
        using ISecretDeriver deriver = handshakeSecretDeriverProvider.CreateDeriver(namedGroup, privatePublicKeyPair.PrivateKey);
        // The derived secret from the previous stage is passed as salt, together with the hash
        // algorithm and HMAC.
        return deriver.DeriveSharedKey(privatePublicKeyPair.PublicKey, new KeyDerivationParameters
        {
            HashAlgorithm = hashService.HashingAlgorithmId,
            Salt = initializationalSecret.Value.ToArray(),
            MacAlgorithm = HmacAlgorithmName
        });
    }

    /// <summary>
    /// Common path for both handshake variants; they differ only in the schedule type, which
    /// controls the inactive slots.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private TrafficKeyStateBase DeriveHandshakeSecretsCommon(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService, Optional<KeyMaterial2> privatePublicKeyPair, NamedGroup2? namedGroup, StandardCipherSuite cipherSuite, KeyScheduleType keyScheduleType)
    {
        Guard(lastKeyScheduleResult, hashService);

        var derivedSecret = DeriveSecret(lastKeyScheduleResult.KeyScheduleSecrets.BaseSecret, hashService);

        // With a key pair, namedGroup must have a value, or Nullable.Value throws
        // InvalidOperationException; without one, a plain extract over the derived secret is used.
        Secret initializationalSecret = privatePublicKeyPair.HasValue
            ? Calculate(hashService, privatePublicKeyPair.GetValue(), namedGroup.Value, derivedSecret)
            : DeriveHandshakeSecret(hashService, derivedSecret);

        // The result becomes the handshake base secret that DeriveApplicationKeySchedule later
        // derives from.
        var baseSecret = new BaseSecret((HkdfKey)initializationalSecret, hashService.HashSize);

        return CreateKeyScheduleResult(lastKeyScheduleResult, keyScheduleType, hashService, cipherSuite, baseSecret, Tls13Labels.ClientHandshakeTrafficLabel, Tls13Labels.ServerHandshakeTrafficLabel);
    }
    #endregion
}
