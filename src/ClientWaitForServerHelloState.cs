/*
 * Handles the client's TLS 1.3 handshake step that waits for the server's first reply, which is
 * either a ServerHello or a HelloRetryRequest. A ServerHello goes through a chain of Tls13Result
 * steps in which the first error ends the chain: checks of version, session id, compression,
 * cipher suite, key share and PSK, then publishing of the transcript hash, early secret and
 * handshake secrets, and then a move to WaitForEncryptedExtensions. A HelloRetryRequest is
 * checked, and a second ClientHello is built with a fresh key share, an optional cookie and any
 * PSKs that are still usable; the state then stays in place carrying that message. Steps share
 * state inherited from HandshakeConnectionState, such as Transcript, ActiveKeySchedule,
 * PendingExtensions and HelloRetryRequest. Ephemeral keys are kept on the ClientStartHandshake
 * message between a retry and the final ServerHello.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Cryptography;

/// <summary>
/// Each error constant below is appended to a "ClientWaitForServerHelloState/method - " prefix, so
/// an error text names both the failing method and the rule that was broken.
/// </summary>
internal class ClientWaitForServerHelloState : HandshakeConnectionState
{
    private const string UnexpectedSupportedVersionsExtensionCountErrorMessage =
        "SupportedVersions extension - invalid number of extensions (expected 1).";

    private const string InvalidSupportedVersionsExtensionErrorMessage =
        "SupportedVersions extension - SupportedVersions does not have valid SelectedVersion property.";

    private const string UnsupportedSupportedVersionsValueErrorMessage =
        "SupportedVersions extension - expected TLS 1.3 version.";

    private const string UnexpectedServerMessageErrorMessage =
        "HelloRetryRequest message - received HelloRetryRequestMessage, but one was already processed.";

    private const string UnexpectedServerKeyShareEntryErrorMessage =
        "KeyShare extension - unexpected KeyShareEntry. KeyShareClientHello extension does not allow server entry.";

    private const string InvalidServerHelloKeyShareExtensionItemCountErrorMessage =
        "KeyShare extension - invalid number of extensions (expected 1).";

    private const string MismatchingKeyShareGroupErrorMessage =
        "KeyShare extension - KeyShareHelloRetryRequest.SelectedGroup != KeyShareServerHello.ServerShare.Group.";

    private const string UnexpectedServerHelloLegacyCompressionErrorMessage =
        "ServerHello message - unexpected LegacyCompressionMethod value.";

    private const string UnexpectedServerHelloCipherSuiteErrorMessage =
        "ServerHello message - unexpected CipherSuite value. ClientHello does not allow cipher suite.";

    private const string UnexpectedServerHelloDowngradeSignalErrorMessage =
        "ServerHello message - found old TLS version flag in the Random value.";

    private const string UnexpectedServerHelloLegacySessionIdErrorMessage =
        "ServerHello message - unexpected LegacySessionIdEcho value. " +
        "ClientHello has different LegacySessionId value.";

    private const string UnexpectedApplicationLayerProtocolNegotiationExtensionErrorMessage =
        "AppLayerProtocolNegotiation extension is not allowed in ServerHello message.";

    private const string UnexpectedPresharedKeyExtensionErrorMessage =
        "PresharedKey extension is not allowed in ServerHello message.";

    private const string WrongPresharedKeyExtensionSelectedIdentityErrorMessage =
        "PresharedKeyExtension.SelectedIdentity out of range.";

    private const string WrongPresharedKeyExtensionHashAlgorithmErrorMessage =
        "Server hash algorithm in cipher suite does not match PSK ticket hash algorithm.";

    private const string PskDHeKeButDoesNotContainsKeyServerShareKeyError =
        "ClientHello does not allow PskDHeKe in the PskKeyExchangeModesExtension, but ServerHello contains " +
        "KeyServerShare extension.";

    private const string PskKeNotDHEButDoesNotContainsKeyServerShareKeyError =
        "ClientHello does not allow Psk(only)ke in the PskKeyExchangeModesExtension, but ServerHello does not " +
        "contain KeyServerShare extension.";

    private const string InvalidKeyShareExtensionPublicKeyErrorMessage =
        "KeyShare extension - invalid server key share (public key).";

    /// <summary>
    /// Signs the PSK binders of the ClientHello that is rebuilt after a HelloRetryRequest.
    /// </summary>
    private readonly BinderEntryService _binderEntryService;
    /// <summary>
    /// Receives the negotiated TlsCipher once the ServerHello has passed every check.
    /// </summary>
    private readonly TlsConnectionInfo _tlsConnectionInfo;
    /// <summary>
    /// Maps a cipher suite to its hash algorithm and creates the transcript hash service and
    /// one-off hashing algorithms.
    /// </summary>
    private readonly HashServiceProvider _hashServiceProvider;
    /// <summary>
    /// Derives the early secret (when no PSK is used) and the handshake secrets.
    /// </summary>
    private readonly IKeyScheduleService _keyScheduleService;
    /// <summary>
    /// Generates ephemeral key shares for a HelloRetryRequest's group and validates the server's
    /// public key share.
    /// </summary>
    private readonly KeyPairGenerator _keyPairGenerator;

    /// <summary>
    /// Four of the dependencies are checked for null before any field is set; the key schedule
    /// service is stored as given.
    /// </summary>
    public ClientWaitForServerHelloState(HandshakeContext3 clientContext, HandshakeConnectionState previousState,
        MessageSerializer messageSerializer, KeyPairGenerator privatePublicKeyPairGenerator,
        HashServiceProvider hashServiceProvider, IKeyScheduleService keyScheduleService,
        BinderEntryService binderEntryService, TlsConnectionInfo tlsConnectionInfo)
        : base(clientContext, messageSerializer, previousState, StateId.WaitForServerHello)
    {
        if (privatePublicKeyPairGenerator == null)
            throw new System.ArgumentNullException(nameof(privatePublicKeyPairGenerator));

        if (hashServiceProvider == null)
            throw new System.ArgumentNullException(nameof(hashServiceProvider));

        if (binderEntryService == null)
            throw new System.ArgumentNullException(nameof(binderEntryService));

        if (tlsConnectionInfo == null)
            throw new System.ArgumentNullException(nameof(tlsConnectionInfo));

        _keyPairGenerator = privatePublicKeyPairGenerator;
        _hashServiceProvider = hashServiceProvider;
        _keyScheduleService = keyScheduleService;
        _binderEntryService = binderEntryService;
        _tlsConnectionInfo = tlsConnectionInfo;
    }

    /// <summary>
    /// The ordering in this chain matters. The transcript must be published before
    /// generateEarlySecret and generateHandshakeSecrets, because both read Transcript.GetValue().
    /// HandleMessage(serverMessage) runs after the early secret is set and before the handshake
    /// secrets are derived.
    /// </summary>
    protected override Tls13Result<NextState> DispatchMessage(ServerHelloMessage2 serverMessage)
    {
        //// In this state, only the ServerHello or HelloRetryRequest message is accepted.
        if (serverMessage.IsRetryRequest)
            return ProcessHelloRetryRequest(serverMessage);

        // SelectMany acts as a bind. Each lambda runs only if the step before it succeeded, so the
        // first error is the result of the whole method. The supported_groups and
        // ClientStartHandshake lookups call GetValue() directly, so those messages are expected to
        // be present at this point.
        return checkServerHelloVersion(serverMessage).SelectMany(serverHelloVersion =>
            checkAlpnExtensionNotPresent(serverMessage).SelectMany(_1 =>
            OutcomeExtensions.CastValue(LatestClientHello.GetValue()).SelectMany(clientHello =>
            OutcomeExtensions.CastValue(FirstClientHello.GetValue()).SelectMany(firstClientHello =>
            analyzeServerMessage(serverMessage, clientHello).SelectMany(selectedCipherSuite =>
            parseServerKeyShare(serverMessage, clientHello).SelectMany(serverKeyShareData =>
            checkServerRespectsClientPskExchangeMode(serverKeyShareData, clientHello).SelectMany(_2 =>
            checkPskHashCompatibility(serverKeyShareData.PskTicket, selectedCipherSuite).SelectMany(_3 =>
            checkServerKeyShare(serverKeyShareData.KeyShare,
                    clientHello.Find(ExtensionType.SupportedGroups).GetValue().AsType<SupportedGroups2>())
                .SelectMany(_4 =>
            publishAlgorithms(serverKeyShareData.PskTicket).SelectMany(_5 =>
            createHashService(selectedCipherSuite).SelectMany(hashService =>
            publishHashService(hashService).SelectMany(_6 =>
            generateEarlySecret(serverKeyShareData,
                    GetMessage<ClientStartHandshakeMessage>(HandshakeType2.ClientStartHandshake).GetValue().HandshakeSettings)
                .SelectMany(earlySecret =>
            HandleMessage(serverMessage).SelectMany(serverHello =>
            generateHandshakeSecrets(earlySecret, serverKeyShareData.KeyShare, selectedCipherSuite).SelectMany(handshakeSecret =>
            {
                // With PSK-only key exchange there is no server key share, so NamedGroup2.None is
                // logged and passed to publishTlsCipher.
                var namedGroup = serverKeyShareData.KeyShare.MapOr(
                    keyShare => keyShare.ServerShare.Group,
                    () => NamedGroup2.None);

                // We need to provide all calculated info to the user.
                logNegotiatingMessage(serverKeyShareData, serverHelloVersion, namedGroup, selectedCipherSuite);

                // Success moves the handshake to WaitForEncryptedExtensions under the same
                // Profile.
                return publishTlsCipher(serverHelloVersion, namedGroup, selectedCipherSuite)
                    .Map(_7 => new NextState(StateFactory.CreateNextState(this, StateId.WaitForEncryptedExtensions, Profile)));
            })))))))))))))));
    }

    /// <summary>
    /// Checks the version first, then rejects a second HelloRetryRequest before HandleMessage sees
    /// it. It then checks the session id, compression and cipher suite and reads the requested key
    /// share. On success it returns NextState(this, newClientHello), so the state stays
    /// WaitForServerHello and the rebuilt ClientHello travels with it.
    /// </summary>
    protected virtual Tls13Result<NextState> ProcessHelloRetryRequest(ServerHelloMessage2 helloRetryRequest)
    {
        return checkServerHelloVersion(helloRetryRequest).SelectMany(serverHelloVersion =>
            checkIsFirstHelloRetry().SelectMany(_1 =>
            HandleMessage(helloRetryRequest).SelectMany(_2 =>
            OutcomeExtensions.CastValue(LatestClientHello.GetValue()).SelectMany(clientHello =>
            analyzeServerMessage(helloRetryRequest, clientHello).SelectMany(selectedCipherSuite =>
            parseHelloRetryKeyShare(helloRetryRequest).SelectMany(retryKeyShare =>
            {
                // GetValue() assumes the client's hello carried both a key_share and a
                // supported_groups extension.
                var clientKeyShare = clientHello.Find(ExtensionType.KeyShare).GetValue();
                var supportedGroups = clientHello.Find(ExtensionType.SupportedGroups).GetValue()
                    .AsType<SupportedGroups2>();

                return checkHelloRetryKeyShare(retryKeyShare, supportedGroups).SelectMany(_3 =>
                    checkHelloRetryKeyShareRespectsClientKeyShares(retryKeyShare, clientKeyShare).SelectMany(_4 =>
                    parseCookie(helloRetryRequest).SelectMany(cookie =>
                    {
                        // As a side effect, this generates the ephemeral key for the requested
                        // group and stores it on the ClientStartHandshake message, where
                        // generateHandshakeSecrets later finds it.
                        var clientHelloExtensions = generateClientHelloExtensions(clientHello, cookie, retryKeyShare);

                        // We need to know a chosen hash for creating synthetic client hello (hash of client hello)
                        var hashAlgorithmId = _hashServiceProvider.GetHashAlgorithmIdForCipherSuite(selectedCipherSuite);

                        // Create a new client hello message which will be sent once the HelloRetryRequest is processed.
                        return useSynteticClientHello(clientHello, hashAlgorithmId).SelectMany(syntheticClientHello =>
                            createHrrClientHelloMessage(syntheticClientHello, helloRetryRequest, selectedCipherSuite,
                                clientHelloExtensions).SelectMany(newClientHello =>
                            SerializeMessage(newClientHello).SelectMany(serializedClientHello =>
                            HandleMessage(serializedClientHello).Map(_5 => new NextState(this, newClientHello)))));
                    })));
            }))))));
    }

    /// <summary>
    /// Applies only when the server accepted a PSK. If the client offered psk_ke alone, a server
    /// key share is an error. If it offered psk_dhe_ke alone, a missing key share is an error. If
    /// it offered both modes, the server may choose either. For example, modes {psk_ke} with a key
    /// share present fails with the first message.
    /// </summary>
    private static Tls13Result<Unit> checkServerRespectsClientPskExchangeMode(ServerKeyShareData serverKeyShareData,
        ClientHelloMessage2 clientHello)
    {
        if (serverKeyShareData.PskTicket.IsNone)
            return Unit.Value;

        var pskKeyExchangeModes = clientHello.Find(ExtensionType.PskKeyExchangeModes).GetValue()
            .AsType<PskKeyExchangeModesExtension>();
        var serverKeyShare = serverKeyShareData.KeyShare;

        if (pskKeyExchangeModes.HasPskKe() && !pskKeyExchangeModes.HasPskDheKe() && serverKeyShare.HasValue)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerRespectsClientPskExchangeMode - " +
                PskDHeKeButDoesNotContainsKeyServerShareKeyError);

        if (!pskKeyExchangeModes.HasPskKe() && pskKeyExchangeModes.HasPskDheKe() && serverKeyShare.IsNone)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerRespectsClientPskExchangeMode - " +
                PskKeNotDHEButDoesNotContainsKeyServerShareKeyError);

        return Unit.Value;
    }

    /// <summary>
    /// Logs the version, key exchange and cipher suite at Info level. When a PSK was accepted, it
    /// also logs the resumption mode, which is psk_dhe_ke if a server key share exists and psk_ke
    /// otherwise.
    /// </summary>
    private Unit logNegotiatingMessage(
        ServerKeyShareData serverKeyShareData,
        ProtocolVersion3 serverHelloVersion,
        NamedGroup2 namedGroup,
        StandardCipherSuite selectedCipherSuite)
    {
        LogWriter.Write(Logger, LogLevel.Info, "TLS",
            "Negotiating {0}, {1}, {2}.",
            new object[]
            {
                TlsHelpers.GetTlsVersionDisplayName(serverHelloVersion),
                TlsHelpers.GetKeyExchangeDescription(namedGroup),
                TlsHelpers.ToLongString(selectedCipherSuite)
            });

        if (serverKeyShareData.PskTicket.HasValue)
        {
            PskKeyExchangeMode newPskKeyExchangeMode = serverKeyShareData.KeyShare.HasValue
                ? PskKeyExchangeMode.psk_dhe_ke
                : PskKeyExchangeMode.psk_ke;

            LogWriter.Write(Logger, LogLevel.Info, "TLS",
                "Trying to resume session using PSK ticket in {0} mode.",
                TlsHelpers.GetPskKeyExchangeModeDescription(newPskKeyExchangeMode));

            // The ticket dates are read only when Verbose logging is enabled.
            if (LogWriter.IsEnabled(Logger, LogLevel.Verbose))
            {
                var ticket = serverKeyShareData.PskTicket.GetValue().SessionTicket;

                LogWriter.Write(Logger, LogLevel.Verbose, "TLS",
                    "PSK session ticket (created: {0:yyyy-MM-dd HH:mm:ss}, valid to: {1:yyyy-MM-dd HH:mm:ss}).",
                    new object[] { ticket.CreationDate, ticket.ValidUntil });
            }
        }

        return Unit.Value;
    }

    /// <summary>
    /// Runs the checks in a fixed order: downgrade marker in Random, then hand-off for a TLS 1.2
    /// server, then a supported_versions extension that must be present, must be a server selection
    /// and must name TLS 1.3. It returns that version.
    /// </summary>
    private Tls13Result<ProtocolVersion3> checkServerHelloVersion(ServerHelloMessage2 serverMessage)
    {
        //// The Random value of ServerHello or HelloRetryRequest messages could contain the
        //// downgrade protection flag. Therefore we must check this flag first and we must generate
        //// the error before we do any further parsing on a ServerHello message.
        if (serverMessage.IsLegacyDowngrade())
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerHelloVersion - " + UnexpectedServerHelloDowngradeSignalErrorMessage);

        var supportedVersionsItem = serverMessage.Find(ExtensionType.SupportedVersions);

        // A server that picks TLS 1.2 (no supported_versions extension) when the settings allow it
        // too is handed over to the TLS 1.0-1.2 engine.
        if (supportedVersionsItem.IsNone && !serverMessage.IsRetryRequest && serverMessage.Version == ProtocolVersion3.Tls12 && allowsTls12())
            return requireDowngrade(serverMessage);

        if (supportedVersionsItem.IsNone)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerHelloVersion - " + UnexpectedSupportedVersionsExtensionCountErrorMessage);

        var supportedVersions = supportedVersionsItem.GetValue().AsType<SupportedVersionsExtension>();

        if (!supportedVersions.IsServerSelection)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerHelloVersion - " + InvalidSupportedVersionsExtensionErrorMessage);

        if (supportedVersions.PreferredVersion != ProtocolVersion3.Tls13)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerHelloVersion - " + UnsupportedSupportedVersionsValueErrorMessage);

        return supportedVersions.PreferredVersion;
    }

    /// <summary>
    /// Tests the TLS12 bit of the connection target's AllowedVersions. With no target it returns
    /// false, so a TLS 1.2 ServerHello then fails the supported_versions check.
    /// </summary>
    private bool allowsTls12()
    {
        var handshakeSettings = GetMessage<ClientStartHandshakeMessage>(HandshakeType2.ClientStartHandshake).GetValue().HandshakeSettings;

        return handshakeSettings.Target.Match((ConnectionTarget target) => (target.AllowedVersions & TlsVersion.TLS12) != 0, () => false);
    }

    /// <summary>
    /// Ends the TLS 1.3 handshake without an alert: the error carries the ClientHello as sent and
    /// the ServerHello with the handshake bytes after it as received, for the socket to replay
    /// with its classic core.
    /// </summary>
    private Tls13Result<ProtocolVersion3> requireDowngrade(ServerHelloMessage2 serverMessage)
    {
        // When nothing follows the ServerHello, only a copy of its raw payload is handed over.
        // Otherwise the raw payload and the following handshake bytes are joined in received
        // order.
        var received = serverMessage.FollowingData.IsNull || serverMessage.FollowingData.IsEmpty
            ? serverMessage.RawPayload.Copy()
            : ArrayFactory.Concat(serverMessage.RawPayload, serverMessage.FollowingData);
        var downgrade = new Rebex.Net.Tls13.Compatibility.Tls13DowngradeRequiredException(EndPointRole.Server,
            serverMessage.Version, LatestClientHello.GetValue().RawPayload.Copy(), received);
        // Optional<Alert>.None means no alert is attached to this error, unlike the
        // IllegalParameter errors elsewhere.
        return new Tls13Error(Optional<Alert>.None, downgrade, downgrade.Message, true);
    }

    /// <summary>
    /// A new hashing algorithm for the given id is created and then disposed as soon as
    /// WithSynteticTranscriptHash returns, so it is never reused.
    /// </summary>
    private Tls13Result<ClientHelloMessage2> useSynteticClientHello(
        ClientHelloMessage2 clientHello,
        HashingAlgorithmId hashAlgId)
    {
        using (var hash = _hashServiceProvider.CreateHashingAlgorithm(hashAlgId))
        {
            return clientHello.WithSynteticTranscriptHash(hash);
        }
    }

    /// <summary>
    /// Checks the session id echo, then compression, then the cipher suite, stopping at the first
    /// failure. On success the result is the server's cipher suite, cast to StandardCipherSuite.
    /// </summary>
    private static Tls13Result<StandardCipherSuite> analyzeServerMessage(
        ServerHelloMessage2 serverMessage,
        ClientHelloMessage2 clientHello)
    {
        return checkLegacySession(serverMessage, clientHello)
            .SelectMany(_1 => checkCompressionMethod(serverMessage))
            .SelectMany(_2 => checkCipherSuites(serverMessage, clientHello));
    }

    /// <summary>
    /// Only one HelloRetryRequest is allowed. If one is already recorded, the result is
    /// unexpected_message rather than illegal_parameter.
    /// </summary>
    private Tls13Result<Unit> checkIsFirstHelloRetry()
    {
        if (HelloRetryRequest.HasValue)
            return Tls13Error.UnexpectedMessage(
                "ClientWaitForServerHelloState/checkIsFirstHelloRetry - " + UnexpectedServerMessageErrorMessage);

        return OutcomeExtensions.CastValue(Unit.Value);
    }

    /// <summary>
    /// Builds the extension list for the second ClientHello in this order: the cookie, if the
    /// server sent one; a key share holding only the newly generated key for the selected group;
    /// then every original extension in its original order, except key_share, early_data and
    /// pre_shared_key. Any PSK extension is appended later by createHrrClientHelloMessage.
    /// </summary>
    private ExtensionCollection generateClientHelloExtensions(
        ClientHelloMessage2 clientHello,
        Optional<CookieExtension> cookie,
        HelloRetryKeyShare retryKeyShare)
    {
        var selectedGroup = retryKeyShare.SelectedGroup;

        var clientStart = GetMessage<ClientStartHandshakeMessage>(HandshakeType2.ClientStartHandshake).GetValue();
        var ephemeralKey = _keyPairGenerator.GenerateKey(selectedGroup);
        clientStart.AddSessionTicket(ephemeralKey);

        // The collection is rented rather than newly allocated, and it is returned to the caller.
        var extensions = ExtensionCollection.Rent();

        if (cookie.HasValue)
            extensions.Add2(cookie.GetValue());

        var keyShareExtension = new KeyShareExtension(
            new KeyShareEntry(retryKeyShare.SelectedGroup, ephemeralKey.PublicKey),
            HandshakeType2.ClientHello);
        extensions.Add2(keyShareExtension);

        foreach (var extension in clientHello.Extensions)
        {
            if (extension.ExtensionType == ExtensionType.KeyShare)
                continue;

            if (extension.ExtensionType == ExtensionType.EarlyData)
                continue;

            if (extension.ExtensionType == ExtensionType.PreSharedKey)
                continue;

            extensions.Add2(extension);
        }

        return extensions;
    }

    /// <summary>
    /// Never fails. A missing cookie gives None, and generateClientHelloExtensions then adds no
    /// cookie.
    /// </summary>
    private static Tls13Result<Optional<CookieExtension>> parseCookie(ServerHelloMessage2 helloRetryRequest)
    {
        var cookieItem = helloRetryRequest.Find(ExtensionType.Cookie);

        Optional<CookieExtension> cookie = cookieItem.HasValue
            ? OptionalFactory.Some(cookieItem.GetValue().AsType<CookieExtension>())
            : OptionalFactory.None<CookieExtension>();

        return cookie;
    }

    /// <summary>
    /// Rejects a HelloRetryRequest that asks for a group the client already sent a share for. For
    /// example, if the client's key_share had an entry for group G and the retry selects G, the
    /// result is illegal_parameter.
    /// </summary>
    private static Tls13Result<Unit> checkHelloRetryKeyShareRespectsClientKeyShares(
        HelloRetryKeyShare retryKeyShare,
        HandshakeExtension clientKeyShareExtension)
    {
        var clientKeyShare = clientKeyShareExtension.AsType<KeyShareExtension>();
        var selectedGroup = retryKeyShare.SelectedGroup;

        var enumerator = clientKeyShare.Entries.CreateEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                var clientKeyShareEntry = enumerator.Current;

                if (EqualityComparer<NamedGroup2>.Default.Equals(clientKeyShareEntry.Group, selectedGroup))
                    return Tls13Error.IllegalParameter(
                        "ClientWaitForServerHelloState/checkHelloRetryKeyShareRespectsClientKeyShares - " +
                        UnexpectedServerKeyShareEntryErrorMessage);
            }
        }
        finally
        {
            // Disposal in finally also runs when the loop returns early with an error.
            enumerator.Dispose();
        }

        return Unit.Value;
    }

    /// <summary>
    /// A HelloRetryRequest must carry a key_share extension. This parser is also used by
    /// checkServerKeyShare to re-read the stored retry request.
    /// </summary>
    private static Tls13Result<HelloRetryKeyShare> parseHelloRetryKeyShare(ServerHelloMessage2 helloRetryRequest)
    {
        var keyShareItem = helloRetryRequest.Find(ExtensionType.KeyShare);

        if (keyShareItem.IsNone)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/parseHelloRetryKeyShare - " +
                InvalidServerHelloKeyShareExtensionItemCountErrorMessage);

        return keyShareItem.GetValue().AsType<HelloRetryKeyShare>();
    }

    /// <summary>
    /// The group requested by the retry must be one that the client listed in supported_groups.
    /// </summary>
    private static Tls13Result<Unit> checkHelloRetryKeyShare(HelloRetryKeyShare retryKeyShare,
        SupportedGroups2 supportedGroups)
    {
        bool isSupported = supportedGroups.Groups.Any(group =>
            EqualityComparer<NamedGroup2>.Default.Equals(group, retryKeyShare.SelectedGroup));

        if (!isSupported)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkHelloRetryKeyShare - " + UnexpectedServerKeyShareEntryErrorMessage);

        return Unit.Value;
    }

    private Tls13Result<HashService> createHashService(StandardCipherSuite selectedCipherSuite)
        => OutcomeExtensions.CastValue(_hashServiceProvider.CreateHashService(selectedCipherSuite));

    /// <summary>
    /// Later steps read Transcript through GetValue(), so this must run before generateEarlySecret
    /// and generateHandshakeSecrets.
    /// </summary>
    private Tls13Result<Unit> publishHashService(HashService hashService)
    {
        Transcript = OptionalFactory.Some(hashService);

        return Unit.Value;
    }

    /// <summary>
    /// There are three cases. If a share is present, its group must be in supported_groups and,
    /// after a retry, must equal the group the retry selected. If no share is present after a
    /// retry, that is illegal_parameter. If there is no share and no retry, the result is accepted
    /// here, and parseServerKeyShare has already required a PSK in that case.
    /// </summary>
    private Tls13Result<Unit> checkServerKeyShare(Optional<ServerKeyShare> serverKeyShare,
        SupportedGroups2 supportedGroups)
    {
        if (serverKeyShare.HasValue)
        {
            var selectedGroup = serverKeyShare.GetValue().ServerShare.Group;

            if (!supportedGroups.Groups.Any(group => EqualityComparer<NamedGroup2>.Default.Equals(group, selectedGroup)))
                return Tls13Error.IllegalParameter(
                    "ClientWaitForServerHelloState/checkServerKeyShare - " + UnexpectedServerKeyShareEntryErrorMessage);

            if (HelloRetryRequest.IsNone)
                return Unit.Value;

            return parseHelloRetryKeyShare(HelloRetryRequest.GetValue())
                .SelectMany<HelloRetryKeyShare, Unit>(retryKeyShare =>
                {
                    if (selectedGroup != retryKeyShare.SelectedGroup)
                        return Tls13Error.IllegalParameter(
                            "ClientWaitForServerHelloState/checkServerKeyShare - " + MismatchingKeyShareGroupErrorMessage);

                    return Unit.Value;
                });
        }

        if (HelloRetryRequest.HasValue)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkServerKeyShare - " + MismatchingKeyShareGroupErrorMessage);

        return Unit.Value;
    }

    /// <summary>
    /// Generates handshake secrets.
    /// </summary>
    /// <returns>The handshake secrets.</returns>
    private Tls13Result<TrafficKeyStateBase> generateHandshakeSecrets(TrafficKeyStateBase earlySecret,
        Optional<ServerKeyShare> keyServerShareData, StandardCipherSuite selectedCipherSuite)
    {
        // The ephemeral private keys are stored on this message under their group.
        var clientStart = GetMessage<ClientStartHandshakeMessage>(HandshakeType2.ClientStartHandshake).GetValue();

        try
        {
            NamedGroup2? namedGroup = null;
            Optional<KeyMaterial2> keyMaterial = Optional<KeyMaterial2>.None;

            if (keyServerShareData.HasValue)
            {
                var serverKeyShare = keyServerShareData.GetValue();
                namedGroup = serverKeyShare.ServerShare.Group;

                // The key is looked up by the server's chosen group. It is either the key
                // generated for a HelloRetryRequest group or one stored for the first ClientHello.
                var ephemeralKey = clientStart.FindSessionTicket(namedGroup.Value);

                keyMaterial = new KeyMaterial2(ephemeralKey.AsymmetricKeyAlgorithmId, ephemeralKey.PrivateKey,
                    serverKeyShare.ServerShare.KeyExchange);
            }

            // For PSK-only exchange, keyMaterial is None and namedGroup is null, so no shared
            // secret enters the derivation.
            var handshakeSecret = _keyScheduleService.GenerateLimitedHandshakeSecrets(earlySecret,
                Transcript.GetValue(), keyMaterial, namedGroup, selectedCipherSuite);

            // This replaces the early secret that generateEarlySecret stored in ActiveKeySchedule.
            ActiveKeySchedule = handshakeSecret;

            return handshakeSecret;
        }
        finally
        {
            // The stored ephemeral keys are cleared whether derivation succeeds or throws, so none
            // of them outlives this step.
            clientStart.ClearSessionTickets();
        }
    }

    /// <summary>
    /// With a PSK, the ticket's own key schedule becomes the early secret. Without one, a salt is
    /// built from the transcript hash algorithm and early secrets are derived from it with the
    /// settings' RecordCounter. Either way the result is stored in ActiveKeySchedule and returned.
    /// </summary>
    private Tls13Result<TrafficKeyStateBase> generateEarlySecret(ServerKeyShareData serverKeyShareData,
        ClientHelloMessage handshakeSettings)
    {
        HashService hashService = Transcript.GetValue();
        TrafficKeyStateBase earlySecret;

        if (serverKeyShareData.PskTicket.HasValue)
        {
            earlySecret = serverKeyShareData.PskTicket.GetValue().KeySchedule;
        }
        else
        {
            var salt = new HkdfSalt(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(hashService.HashingAlgorithmId));
            earlySecret = _keyScheduleService.DeriveEarlyDataSecrets(EndPointRole, salt, hashService,
                handshakeSettings.RecordCounter);
        }

        ActiveKeySchedule = earlySecret;

        return ActiveKeySchedule.GetValue();
    }

    /// <summary>
    /// Combines the server's pre_shared_key and key_share into a ServerKeyShareData. At least one
    /// of them is present in any success, because a key share is required whenever no PSK was
    /// selected.
    /// </summary>
    private Tls13Result<ServerKeyShareData> parseServerKeyShare(ServerHelloMessage2 serverMessage,
        ClientHelloMessage2 clientHello)
    {
        var keyShareItem = serverMessage.Find(ExtensionType.KeyShare);
        var preSharedKeyItem = serverMessage.Find(ExtensionType.PreSharedKey);
        bool hasPreSharedKey = preSharedKeyItem.HasValue;

        // A server PSK is accepted only if the client's hello ended with a pre_shared_key
        // extension; otherwise the result is unsupported_extension.
        if (!clientHello.EndsWithPreSharedKey & hasPreSharedKey)
            return Tls13Error.UnsupportedExtension(
                "ClientWaitForServerHelloState/parseServerKeyShare - " + UnexpectedPresharedKeyExtensionErrorMessage);

        Optional<PskTicketWithKeySchedule> pskTicket = Optional<PskTicketWithKeySchedule>.None;

        if (hasPreSharedKey)
        {
            ushort selectedIdentity = preSharedKeyItem.GetValue().AsType<PreSharedKeyExtension>().SelectedIdentity;

            // SelectedIdentity indexes PendingExtensions, so valid values are 0 to Count-1. For
            // example, with two pending tickets, identity 2 is rejected.
            if (selectedIdentity >= PendingExtensions.Count)
                return Tls13Error.IllegalParameter(
                    "ClientWaitForServerHelloState/parseServerKeyShare - " +
                    WrongPresharedKeyExtensionSelectedIdentityErrorMessage);

            var ticket = PendingExtensions[selectedIdentity];
            // The ticket is marked used at this point, before the key share is validated below.
            ticket.SessionTicket.MarkUsed();
            pskTicket = ticket;
        }

        Optional<ServerKeyShare> serverKeyShare = Optional<ServerKeyShare>.None;

        // with PSK-only key exchange the server does not send its key share
        if (!hasPreSharedKey || keyShareItem.HasValue)
        {
            if (keyShareItem.IsNone)
                return Tls13Error.IllegalParameter(
                    "ClientWaitForServerHelloState/parseServerKeyShare - " +
                    InvalidServerHelloKeyShareExtensionItemCountErrorMessage);

            var keyShare = keyShareItem.GetValue().AsType<ServerKeyShare>();

            // The key pair generator checks the server's public key for its group before the key
            // is used in generateHandshakeSecrets.
            if (!_keyPairGenerator.ValidateKey(keyShare.ServerShare.Group, keyShare.ServerShare.KeyExchange))
                return Tls13Error.IllegalParameter(
                    "ClientWaitForServerHelloState/parseServerKeyShare - " + InvalidKeyShareExtensionPublicKeyErrorMessage);

            serverKeyShare = keyShare;
        }

        return new Tls13Result<ServerKeyShareData>(new ServerKeyShareData
        {
            KeyShare = serverKeyShare,
            PskTicket = pskTicket
        });
    }

    /// <summary>
    /// Any nonzero legacy compression method is rejected.
    /// </summary>
    private static Tls13Result<Unit> checkCompressionMethod(ServerHelloMessage2 serverMessage)
    {
        if (serverMessage.CompressionMethod != 0)
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkCompressionMethod - " + UnexpectedServerHelloLegacyCompressionErrorMessage);

        return Unit.Value;
    }

    /// <summary>
    /// The server's suite must be one of the raw ushort values the client offered.
    /// </summary>
    private static Tls13Result<StandardCipherSuite> checkCipherSuites(ServerHelloMessage2 serverHelloMessage,
        ClientHelloMessage2 clientHello)
    {
        if (!clientHello.CipherSuite.Contains(serverHelloMessage.CipherSuite))
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkCipherSuites" + UnexpectedServerHelloCipherSuiteErrorMessage);

        return (StandardCipherSuite)serverHelloMessage.CipherSuite;
    }

    /// <summary>
    /// A ServerHello containing an ALPN extension is rejected with illegal_parameter.
    /// </summary>
    private static Tls13Result<Unit> checkAlpnExtensionNotPresent(ServerHelloMessage2 serverMessage)
    {
        if (serverMessage.Contains(ExtensionType.ApplicationLayerProtocolNegotiation))
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkAlpnExtensionNotPresent - " +
                UnexpectedApplicationLayerProtocolNegotiationExtensionErrorMessage);

        return Unit.Value;
    }

    /// <summary>
    /// The echoed session id must match the client's byte for byte. Lengths are compared first, so
    /// comparing clientSessionId.Length bytes stays inside both arrays.
    /// </summary>
    private static Tls13Result<Unit> checkLegacySession(ServerHelloMessage2 serverMessage, ClientHelloMessage2 clientHello)
    {
        var serverSessionId = serverMessage.SessionId;
        var clientSessionId = clientHello.SessionId;

        if (serverSessionId.Length != clientSessionId.Length ||
            !ByteArrayHelper.AreEqual(serverSessionId.ToArray(), 0, clientSessionId.ToArray(), 0, clientSessionId.Length))
            return Tls13Error.IllegalParameter(
                "ClientWaitForServerHelloState/checkLegacySession - " + UnexpectedServerHelloLegacySessionIdErrorMessage);

        return Unit.Value;
    }

    /// <summary>
    /// Without a PSK this passes. With one, the ticket's required hash must equal the hash of the
    /// negotiated suite. For example, a ticket bound to SHA-384 fails against a suite whose hash is
    /// SHA-256.
    /// </summary>
    private Tls13Result<Unit> checkPskHashCompatibility(
        Optional<PskTicketWithKeySchedule> pskFullTicket,
        StandardCipherSuite selectedCipherSuite)
    {
        if (pskFullTicket.IsNone)
            return Unit.Value;

        var fullTicket = pskFullTicket.GetValue();
        var hashFromTlsCipher = _hashServiceProvider.GetHashAlgorithmIdForCipherSuite(selectedCipherSuite);

        if (fullTicket.RequiredHashAlgorithmId == hashFromTlsCipher)
            return OutcomeExtensions.CastValue(Unit.Value);

        return Tls13Error.IllegalParameter(
            "ClientWaitForServerHelloState/checkPskHashCompatibilityResult - " +
            WrongPresharedKeyExtensionHashAlgorithmErrorMessage);
    }

    /// <summary>
    /// Keeps only the pending PSKs whose hash matches the chosen suite and rebuilds
    /// PendingExtensions from them. It then creates a ClientHello with the old version, Random,
    /// session id and compression methods, and exactly one cipher suite. For example, with three
    /// pending tickets of which one matches, PendingExtensions ends with that single ticket at
    /// index 0, which keeps parseServerKeyShare's SelectedIdentity lookup aligned with the
    /// identities sent.
    /// </summary>
    private Tls13Result<ClientHelloMessage2> createHrrClientHelloMessage(
        ClientHelloMessage2 oldClientHello,
        ServerHelloMessage2 hrrMessage,
        StandardCipherSuite selectedCipherSuite,
        ExtensionCollection newClientHelloExtensions)
    {
        var hashingAlgId = _hashServiceProvider.GetHashAlgorithmIdForCipherSuite(selectedCipherSuite);

        // keep only PSKs that use the same hashing algorithm as the selected cipher suite
        var filtered = PendingExtensions.Where(x => x.RequiredHashAlgorithmId == hashingAlgId).ToArray();

        PendingExtensions.Clear();

        // With no matching PSK, the new ClientHello carries no pre_shared_key extension and no
        // binders.
        if (!filtered.Any())
            return new ClientHelloMessage2(oldClientHello.LegacyVersion,
                oldClientHello.Random,
                oldClientHello.SessionId,
                new ushort[] { (ushort)selectedCipherSuite },
                oldClientHello.LegacyCompressionMethods,
                newClientHelloExtensions);

        PendingExtensions.AddRange(filtered);

        var pskExtension = ClientHelloBuilder.BuildPskExtension(filtered.Select(x => x.SessionTicket).ToArray());

        newClientHelloExtensions.Add(pskExtension.ExtensionType, pskExtension);

        var newClientHello = new ClientHelloMessage2(oldClientHello.LegacyVersion,
            oldClientHello.Random,
            oldClientHello.SessionId,
            new ushort[] { (ushort)selectedCipherSuite },
            oldClientHello.LegacyCompressionMethods,
            newClientHelloExtensions,
            pskExtension);

        // The message serialized with its PSK extension is kept as TruncatedBinders, which is the
        // input over which the binders are computed.
        newClientHello.TruncatedBinders = MessageSerializer.Serialize(newClientHello);

        // The binder transcript is the old ClientHello payload followed by the HelloRetryRequest
        // payload.
        var synteticTranscript = ArrayFactory.Concat(oldClientHello.Payload, hrrMessage.Payload);

        return ClientHelloBuilder.AddPskBinders(newClientHello, filtered, pskExtension.OfferedPsks.Identities,
            synteticTranscript, _binderEntryService);
    }

    private Tls13Result<Unit> publishAlgorithms(Optional<PskTicketWithKeySchedule> pskTicket)
    {
        // Credentials becomes the accepted session ticket, or None when no PSK was selected.
        Credentials = MaybeExtensions.Map(pskTicket, ticket => ticket.SessionTicket);

        return Unit.Value;
    }

    /// <summary>
    /// Maps version, group and suite to a TlsCipher and stores it on the connection info. The group
    /// is NamedGroup2.None for PSK-only exchange.
    /// </summary>
    private Tls13Result<Unit> publishTlsCipher(
        ProtocolVersion3 serverHelloVersion,
        NamedGroup2 namedGroup,
        StandardCipherSuite selectedCipherSuite)
    {
        TlsCipher cipher = TlsHelpers.GetTlsCipher(serverHelloVersion, namedGroup, selectedCipherSuite);

        _tlsConnectionInfo.Cipher = cipher;

        return Unit.Value;
    }

    /// <summary>
    /// Carries the parsed server key share and the accepted PSK ticket through the ServerHello
    /// chain. Either one may be None, but not both.
    /// </summary>
    private class ServerKeyShareData
    {
        public Optional<ServerKeyShare> KeyShare { get; set; }

        public Optional<PskTicketWithKeySchedule> PskTicket { get; set; }
    }
}
