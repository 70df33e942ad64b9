/*
 * Runs the server side of a TLS 1.3 handshake once negotiation is settled. From a
 * ServerNegotiatedParams message it sets up the transcript hash, derives the early secret and
 * checks any PSK binder. It then sends ServerHello, EncryptedExtensions, an optional
 * CertificateRequest, an optional Certificate and Finished. Each step is chained through
 * OutcomeExtensions, so the first failing Tls13Result skips the remaining steps and is returned.
 * Outgoing messages go into one shared list, each tagged with the key schedule that protects it.
 * The state writes inherited fields (Transcript, ActiveKeySchedule, Credentials, LocalSecret) and
 * the shared TlsConnectionInfo, and hands over to WaitClientFinished.
 */
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable
/// <summary>
/// Handshake state created as StateId.ServerNegotiated; every injected collaborator is required and
/// kept for the single DispatchMessage pass.
/// </summary>
internal class Tls13ServerHandshake : HandshakeConnectionState
{
  /// <summary>
  /// Appended to the handshake-failure text when the client's PSK binder differs from the one
  /// recomputed here.
  /// </summary>
  private const string PskBinderMismatchMessage = "CLient/Server Preshared Key binder value mismatch.";
  private readonly BinderEntryService binderEntryService;
  private readonly IHandshakeMessage certificateService;
  private readonly HashServiceProvider hashServiceProvider;
  private readonly IKeyScheduleService keyScheduleService;
  private readonly KeyPairGenerator keyPairGenerator;
  private readonly RandomBase randomBytesGenerator;
  /// <summary>
  /// Only its CalculateServerVerifyData method is used, as the verify-data function passed to
  /// CertificateAuthMessages.CreateFinished.
  /// </summary>
  private readonly HeartbeatSender serverVerifyFinishedDataService;
  /// <summary>
  /// Shared connection record; this state writes Cipher, IdentityLabel, Context and ResumptionKey
  /// into it.
  /// </summary>
  private readonly TlsConnectionInfo tlsConnectionInfo;

  public Tls13ServerHandshake(
    HandshakeContext3 context,
    MessageSerializer serializer,
    HandshakeConnectionState previousState,
    RandomBase randomBytesGenerator,
    KeyPairGenerator privatePublicKeyPairGenerator,
    IKeyScheduleService keyScheduleService,
    HashServiceProvider hashServiceProvider,
    IHandshakeMessage certificateService,
    HeartbeatSender serverVerifyFinishedDataService,
    BinderEntryService binderEntryService,
    TlsConnectionInfo tlsConnectionInfo)
    : base(context, serializer, previousState, StateId.ServerNegotiated)
  {
    // Each collaborator is rejected with ArgumentNullException naming the parameter; context,
    // serializer and previousState go to the base constructor unchecked here.
    if (randomBytesGenerator == null)
      throw new ArgumentNullException(nameof (randomBytesGenerator));
    if (privatePublicKeyPairGenerator == null)
      throw new ArgumentNullException(nameof (privatePublicKeyPairGenerator));
    if (keyScheduleService == null)
      throw new ArgumentNullException(nameof (keyScheduleService));
    if (hashServiceProvider == null)
      throw new ArgumentNullException(nameof (hashServiceProvider));
    if (certificateService == null)
      throw new ArgumentNullException(nameof (certificateService));
    if (serverVerifyFinishedDataService == null)
      throw new ArgumentNullException(nameof (serverVerifyFinishedDataService));
    if (binderEntryService == null)
      throw new ArgumentNullException(nameof (binderEntryService));
    if (tlsConnectionInfo == null)
      throw new ArgumentNullException(nameof (tlsConnectionInfo));
    this.randomBytesGenerator = randomBytesGenerator;
    this.keyPairGenerator = privatePublicKeyPairGenerator;
    this.keyScheduleService = keyScheduleService;
    this.serverVerifyFinishedDataService = serverVerifyFinishedDataService;
    this.hashServiceProvider = hashServiceProvider;
    this.binderEntryService = binderEntryService;
    this.tlsConnectionInfo = tlsConnectionInfo;
    this.certificateService = certificateService;
  }

  /// <summary>
  /// Steps run in protocol order because each needs state set by an earlier one. The transcript
  /// hash must exist before the early secret. ServerHello stores the ephemeral key on message
  /// before the handshake secrets need its private half. The handshake secrets then protect every
  /// later message. Each anonymous type carries only what later steps still read.
  /// </summary>
  protected override Tls13Result<NextState> DispatchMessage(ServerNegotiatedParams message)
  {
    // HandleMessage is applied to the incoming message first; on success its value is dropped and
    // an empty list starts collecting the outgoing messages.
    Tls13Result<List<HandshakeState2>> started = OutcomeExtensions.Map(
      this.HandleMessage(message),
      start => new List<HandshakeState2>());
    var withHashService = OutcomeExtensions.BindThenMap(
      started,
      messages => this.createHashService(message.CipherSuiteHashAlgorithmId),
      (messages, hashService) => new { Messages = messages, HashService = hashService });
    var withEarlySecret = OutcomeExtensions.BindThenMap(
      withHashService,
      state => this.ComputeEarlySecret(message, state.HashService),
      (state, earlySecret) => new { state.Messages, state.HashService, EarlySecret = earlySecret });
    // Checked before ServerHello, so a mismatched binder aborts the handshake before anything is
    // queued.
    var binderValidated = OutcomeExtensions.BindThenMap(
      withEarlySecret,
      state => this.ValidatePskBinder(message, state.EarlySecret),
      (state, done) => state);
    var serverHelloSent = OutcomeExtensions.BindThenMap(
      binderValidated,
      state => this.SendServerHello(message, state.Messages),
      (state, sent) => state);
    // ComputeHandshakeSecrets disposes the early secret, which is why the new anonymous type no
    // longer carries it and no later step may use it.
    var withHandshakeSecrets = OutcomeExtensions.BindThenMap(
      serverHelloSent,
      state => this.ComputeHandshakeSecrets(message, state.EarlySecret),
      (state, handshakeSecrets) => new { state.Messages, state.HashService, HandshakeSecrets = handshakeSecrets });
    var extensionsSent = OutcomeExtensions.BindThenMap(
      withHandshakeSecrets,
      state => this.SendEncryptedExtensions(message, state.Messages, state.HandshakeSecrets),
      (state, sent) => state);
    var certificateRequestSent = OutcomeExtensions.BindThenMap(
      extensionsSent,
      state => this.SendCertificateRequest(message, state.Messages, state.HandshakeSecrets),
      (state, sent) => state);
    // Yields the local chain that was sent, or None under PSK resumption; it is kept until
    // StoreLocalCertificate runs after Finished.
    var withCertificate = OutcomeExtensions.BindThenMap(
      certificateRequestSent,
      state => this.SendCertificate(message, state.Messages, state.HandshakeSecrets, state.HashService),
      (state, certificate) => new { state.Messages, state.HashService, state.HandshakeSecrets, Certificate = certificate });
    // Finished is built after the certificate messages so its verify data covers them through the
    // transcript, and it is protected by the handshake secrets.
    var finishedSent = OutcomeExtensions.BindThenMap(
      withCertificate,
      state => CertificateAuthMessages.CreateFinished(state.Messages, false, new Func<Secret, TranscriptHash, HashingAlgorithmId, ByteSegment<byte>>(this.serverVerifyFinishedDataService.CalculateServerVerifyData), state.HandshakeSecrets, false, state.HashService, this),
      (state, sent) => state);
    var certificateStored = OutcomeExtensions.BindThenMap(
      finishedSent,
      state => this.StoreLocalCertificate(state.Certificate),
      (state, done) => state);
    // Reads ActiveKeySchedule, which at this point holds the handshake secrets set by
    // ComputeHandshakeSecrets.
    var withMasterSecret = OutcomeExtensions.BindThenMap(
      certificateStored,
      state => this.ComputeMasterSecret(),
      (state, masterSecret) => new { state.Messages, state.HandshakeSecrets, MasterSecret = masterSecret });
    var applicationSecretsSet = OutcomeExtensions.BindThenMap(
      withMasterSecret,
      state => this.ComputeApplicationSecrets(state.HandshakeSecrets, state.MasterSecret),
      (state, applicationSecrets) => state);
    var connectionInfoApplied = OutcomeExtensions.BindThenMap(
      applicationSecretsSet,
      state => this.ApplyConnectionInfo(message),
      (state, done) => state);
    // The next state waits for the client's Finished; the collected messages are returned with it
    // as an array.
    var withNextState = OutcomeExtensions.Map(
      connectionInfoApplied,
      state => new { state.Messages, Next = this.StateFactory.CreateNextState((Certificate2) this, StateId.WaitClientFinished, this.Profile) });
    return OutcomeExtensions.Map(
      withNextState,
      state => new NextState(state.Next, (OneOrMany<HandshakeState2>) state.Messages.ToArray()));
  }

  /// <summary>
  /// None means no certificate went out (the PSK path) and nothing is stored.
  /// </summary>
  private Tls13Result<Unit> StoreLocalCertificate(Optional<CertificateChain> certificate)
  {
    if (certificate.IsNone)
      return (Tls13Result<Unit>) Unit.Value;
    CertificateChain chain = certificate.GetValue();
    // Clones are stored, one in LocalSecret and a further clone inside ResumptionKey, so the two
    // copies do not share an instance.
    this.LocalSecret = (Optional<CertificateChain>) chain.Clone();
    Optional<StorePair> certificates = this.tlsConnectionInfo.ResumptionKey;
    // pair.First is itself optional, so Map gives a nested optional that Flatten collapses; with
    // no existing ResumptionKey the first member is None.
    Optional<CertificateChain> first = MaybeExtensions.Flatten<CertificateChain>(MaybeExtensions.Map<StorePair, Optional<CertificateChain>>(certificates, pair => pair.First));
    Optional<CertificateChain> local = MaybeExtensions.Map<CertificateChain, CertificateChain>(this.LocalSecret, item => item.Clone());
    this.tlsConnectionInfo.ResumptionKey = (Optional<StorePair>) new StorePair(first, local);
    return (Tls13Result<Unit>) Unit.Value;
  }

  /// <summary>
  /// Records the chosen ALPN protocol and a cipher built from version, key-share group and cipher
  /// suite; on resumption it also records the accepted session ticket.
  /// </summary>
  private Tls13Result<Unit> ApplyConnectionInfo(ServerNegotiatedParams message)
  {
    this.tlsConnectionInfo.IdentityLabel = message.ApplicationProtocol;
    Rebex.Net.TlsCipher cipher = TlsHelpers.GetTlsCipher(message.Version, message.SelectedKeyShareGroup, message.SelectedCipherSuite);
    this.tlsConnectionInfo.Cipher = (Optional<Rebex.Net.TlsCipher>) cipher;
    if (message.HasPskSessionTicket)
    {
      PskTicketBinding binding = message.PskSessionTickets.GetValue();
      this.tlsConnectionInfo.Context = binding.SessionTicket;
    }
    return (Tls13Result<Unit>) Unit.Value;
  }

  /// <summary>
  /// Becoming ActiveKeySchedule switches later traffic to the application secrets; the caller
  /// ignores the returned value.
  /// </summary>
  private Tls13Result<TrafficKeyStateBase> ComputeApplicationSecrets(TrafficKeyStateBase handshakeSecrets, TrafficKeyStateBase masterSecret)
  {
    TrafficKeyStateBase applicationSecrets = this.keyScheduleService.CreateMasterSecrets(handshakeSecrets, masterSecret);
    this.ActiveKeySchedule = (Optional<TrafficKeyStateBase>) applicationSecrets;
    return (Tls13Result<TrafficKeyStateBase>) applicationSecrets;
  }

  private Tls13Result<List<HandshakeState2>> SendCertificateRequest(ServerNegotiatedParams message, List<HandshakeState2> messages, TrafficKeyStateBase handshakeSecrets)
  {
    // Sent only when the target asks for a client certificate (and no PSK ticket was chosen).
    // Otherwise the list is returned unchanged.
    if (!message.RequiresPskKeyShare())
      return (Tls13Result<List<HandshakeState2>>) messages;
    // Signature algorithms are echoed from the client's hello; certificate_authorities is added
    // only when the certificate service returns a non-empty list.
    ExtensionCollection extensions = ExtensionCollection.Rent();
    ClientHelloMessage clientHello = message.StartPseudoMessage.Settings;
    ByteSegment<SignatureScheme3> signatureAlgorithms = clientHello.SignatureAlgorithms;
    SignatureAlgorithmsExtension signatureAlgorithmsExtension = new SignatureAlgorithmsExtension(ExtensionType.SignatureAlgorithms, signatureAlgorithms, HandshakeType2.CertificateRequest);
    extensions.Add2(signatureAlgorithmsExtension);
    ByteSegment<DistinguishedName> authorities = this.certificateService.GetCertificateRequestExtensions(clientHello.CertificateAuthorities);
    if (!authorities.IsEmpty)
    {
      CertificateAuthoritiesExtension authoritiesExtension = new CertificateAuthoritiesExtension(authorities, HandshakeType2.CertificateRequest);
      extensions.Add2(authoritiesExtension);
    }
    // The empty context bytes mark a request made inside the main handshake rather than after it.
    CertificateRequestMessage2 request = new CertificateRequestMessage2(ByteSegment<byte>.Empty, (IExtensionCollection) extensions);
    // Queued under the handshake secrets so it is sent encrypted; if SerializeMessage or
    // HandleMessage fails, that error replaces the list.
    messages.Add(new HandshakeState2(request, (Optional<TrafficKeyStateBase>) handshakeSecrets, false, false));
    return OutcomeExtensions.BindThenMap<HandshakeMessage3, HandshakeMessage3, List<HandshakeState2>>(this.SerializeMessage(request), serialized => this.HandleMessage(request), (serialized, handled) => messages);
  }

  private Tls13Result<List<HandshakeState2>> SendEncryptedExtensions(ServerNegotiatedParams message, List<HandshakeState2> messages, TrafficKeyStateBase handshakeSecrets)
  {
    // A null or empty protocol gives the shared empty collection; otherwise a rented collection
    // holding one ALPN entry for the chosen protocol.
    IExtensionCollection extensions = string.IsNullOrEmpty(message.ApplicationProtocol) ? (IExtensionCollection) ExtensionCollection.Empty : Tls13ServerHandshake.CreateAlpnExtensions(new AlpnExtension((OneOrMany<string>) message.ApplicationProtocol, HandshakeType2.EncryptedExtensions));
    EncryptedExtensionsMessage encryptedExtensions = new EncryptedExtensionsMessage(extensions);
    messages.Add(new HandshakeState2(encryptedExtensions, (Optional<TrafficKeyStateBase>) handshakeSecrets, false, false));
    return OutcomeExtensions.BindThenMap<HandshakeMessage3, HandshakeMessage3, List<HandshakeState2>>(this.SerializeMessage(encryptedExtensions), serialized => this.HandleMessage(encryptedExtensions), (serialized, handled) => messages);
  }

  private static IExtensionCollection CreateAlpnExtensions(AlpnExtension alpn)
  {
    ExtensionCollection extensions = ExtensionCollection.Rent();
    extensions.Add2(alpn);
    return extensions;
  }

  private Tls13Result<Optional<CertificateChain>> SendCertificate(
    ServerNegotiatedParams message,
    List<HandshakeState2> messages,
    TrafficKeyStateBase handshakeSecrets,
    HashService hashService)
  {
    // Under PSK resumption no certificate messages are produced here and None is returned.
    if (message.HasPskSessionTicket)
      return (Tls13Result<Optional<CertificateChain>>) OptionalFactory.None<CertificateChain>();
    return CertificateAuthMessages.ProcessClientCertificateRequest(Optional<CertificateRequestMessage2>.None, message.SelectedCertificates, handshakeSecrets, false, messages, this.certificateService, hashService, this, message.CommonSignatureAlgorithms, message.CommonSignatureAlgorithmsCert, this.Logger);
  }

  private Tls13Result<HashService> createHashService(
    HashingAlgorithmId hashingAlgorithmId)
  {
    // The new hash becomes this state's Transcript, which ComputeHandshakeSecrets and
    // GetTranscript later read.
    HashService hashService = this.hashServiceProvider.CreateHashService(hashingAlgorithmId);
    this.Transcript = OptionalFactory.Some<HashService>(hashService);
    return OutcomeExtensions.CastValue<HashService>(hashService);
  }

  private Tls13Result<TrafficKeyStateBase> ComputeEarlySecret(ServerNegotiatedParams message, HashService hashService)
  {
    // With an accepted ticket its PSK is the salt input; without one a value sized by the
    // negotiated hash algorithm is used instead.
    HkdfSalt salt = message.PskSessionTickets.Match<HkdfSalt>(
      binding => new HkdfSalt(binding.SessionTicket.Psk.Value),
      () => new HkdfSalt(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(hashService.HashingAlgorithmId)));
    return (Tls13Result<TrafficKeyStateBase>) this.keyScheduleService.DeriveEarlyDataSecrets(this.EndPointRole, salt, hashService, message.StartPseudoMessage.Settings.RecordCounter);
  }

  private Tls13Result<Unit> ValidatePskBinder(ServerNegotiatedParams message, TrafficKeyStateBase earlySecret)
  {
    // Without a PSK ticket there is no binder, so the check passes straight away.
    if (!message.HasPskSessionTicket)
      return (Tls13Result<Unit>) Unit.Value;
    ByteSegment<byte> transcript = this.GetBinderTranscript(message);
    // The binder is recomputed over the transcript up to the binders list, using the negotiated
    // hash algorithm.
    OpaqueValue expectedBinder = this.binderEntryService.CreatePskBinderEntry((Secret) earlySecret.KeyScheduleSecrets.HandshakeSecret, transcript, message.CipherSuiteHashAlgorithmId);
    OpaqueValue clientBinder = message.PskSessionTickets.GetValue().Binder;
    int clientLength = clientBinder.Value.Count;
    // Lengths are compared first, so the byte comparison never reads past either buffer. Example:
    // with a 32-byte expected binder, a 48-byte client binder fails on length alone.
    if (clientLength == expectedBinder.Value.Count && ByteArrayHelper.AreEqual(expectedBinder.Value.GetArray(), 0, clientBinder.Value.GetArray(), 0, expectedBinder.Value.Count))
      return (Tls13Result<Unit>) Unit.Value;
    return (Tls13Result<Unit>) Tls13Error.HandshakeFailure("ServerNegotiatedState/checkSupportedVersionExtension - tryValidatePskBinder" + PskBinderMismatchMessage);
  }

  /// <summary>
  /// Builds the bytes the binder covers. The current client hello contributes only its part up to
  /// the binders list, and every other message contributes its own Payload.
  /// </summary>
  private ByteSegment<byte> GetBinderTranscript(ServerNegotiatedParams message)
  {
    ClientHelloMessage2 clientHello = this.LatestClientHello.GetValue();
    ByteSegment<byte> truncatedBinders = clientHello.TruncatedBinders;
    // Payloads are joined in enumeration order. Only the instance equal to the latest client hello
    // is swapped for its truncated form. An earlier client hello, as after a HelloRetryRequest,
    // still contributes its full payload.
    return this.EnumerateMessages().Aggregate(ByteSegment<byte>.Empty, (transcript, item) =>
    {
      if (item.Header.MessageType == HandshakeType2.ClientHello && item.Equals((object) clientHello))
        return ArrayFactory.Concat<byte>(transcript, truncatedBinders);
      return ArrayFactory.Concat<byte>(transcript, item.Payload);
    });
  }

  private Tls13Result<TrafficKeyStateBase> ComputeHandshakeSecrets(ServerNegotiatedParams message, TrafficKeyStateBase earlySecret)
  {
    // The finally disposes the early secret whether derivation succeeds or throws, since no later
    // step needs it.
    try
    {
      NamedGroup2 group = message.SelectedKeyShareGroup;
      Optional<KeyMaterial2> keyMaterial = OptionalFactory.None<KeyMaterial2>();
      // A result for the group exists only when SendServerHello generated an ephemeral key. The
      // server's private key and the client's public share then form the key material; otherwise
      // (PSK without key exchange) keyMaterial stays None.
      if (message.HasExtensionResult(group))
        keyMaterial = (Optional<KeyMaterial2>) new KeyMaterial2(NamedGroupExtensions.ToAsymmetricKeyAlgorithmInfo(group).AsymmetricKeyAlgorithmId, message.FindExtensionResult(group).PrivateKey, message.ClientKeyShares.GetValue().KeyExchange);
      else
        _ = message.PskSessionTickets.GetValue().KeySchedule;
      // Also made ActiveKeySchedule, which ComputeMasterSecret reads later.
      TrafficKeyStateBase handshakeSecrets = this.keyScheduleService.GenerateFullHandshakeSecrets(earlySecret, this.Transcript.GetValue(), keyMaterial, new NamedGroup2?(group), message.SelectedCipherSuite);
      this.ActiveKeySchedule = (Optional<TrafficKeyStateBase>) handshakeSecrets;
      return (Tls13Result<TrafficKeyStateBase>) handshakeSecrets;
    }
    finally
    {
      earlySecret.GetSelf().Dispose();
    }
  }

  private Tls13Result<List<HandshakeState2>> SendServerHello(ServerNegotiatedParams message, List<HandshakeState2> messages)
  {
    // 32 bytes is the fixed length of the ServerHello random.
    ByteSegment<byte> random = this.randomBytesGenerator.GetBytes(32);
    ClientHelloMessage2 clientHello = this.LatestClientHello.GetValue();
    SupportedVersionsExtension supportedVersions = new SupportedVersionsExtension((OneOrMany<ProtocolVersion3>) ProtocolVersion3.Tls13, HandshakeType2.ServerHello);
    ExtensionCollection extensions = ExtensionCollection.Rent();
    extensions.Add2(supportedVersions);
    // A fresh key pair is made for a full handshake, or for resumption when the ticket allows
    // psk_dhe_ke and the client sent key shares. Example: a psk_dhe_ke ticket with no client
    // shares gets no key_share entry.
    if (!message.HasPskSessionTicket || (message.PskSessionTickets.GetValue().KeySchedule.HasPskDheKe() && message.ClientKeyShares.HasValue))
    {
      EphemeralKey key = this.keyPairGenerator.GenerateKey(message.SelectedKeyShareGroup);
      // Stored on message so ComputeHandshakeSecrets can find the private key for this group.
      message.AddExtensionResult(key);
      ServerKeyShare keyShare = new ServerKeyShare(new KeyShareEntry(key.Group, key.PublicKey), HandshakeType2.ServerHello);
      extensions.Add(keyShare.ExtensionType, keyShare);
    }
    if (message.HasPskSessionTicket)
    {
      PskTicketBinding binding = message.PskSessionTickets.GetValue();
      // Echoes the index of the accepted identity within the client's PSK list, narrowed to the
      // two-byte wire field.
      PreSharedKeyExtension preSharedKey = new PreSharedKeyExtension((ushort) binding.ClientIdentityIndex, HandshakeType2.ServerHello);
      extensions.Add(preSharedKey.ExtensionType, preSharedKey);
      this.Credentials = (Optional<SessionTicket>) binding.SessionTicket;
    }
    // Legacy version TLS 1.2 as TLS 1.3 requires, with the real version carried in
    // supported_versions; the client's session id is echoed and compression is 0.
    ServerHelloMessage2 serverHello = new ServerHelloMessage2(ProtocolVersion3.Tls12, random, clientHello.SessionId, (ushort) message.SelectedCipherSuite, (byte) 0, (IExtensionCollection) extensions);
    // ServerHello travels in plaintext, so no key schedule is attached.
    messages.Add(new HandshakeState2(serverHello, Optional<TrafficKeyStateBase>.None, false, false));
    return OutcomeExtensions.BindThenMap<HandshakeMessage3, HandshakeMessage3, List<HandshakeState2>>(this.SerializeMessage(serverHello), serialized => this.HandleMessage(serverHello), (serialized, handled) => messages);
  }

  private Tls13Result<TrafficKeyStateBase> ComputeMasterSecret()
  {
    // Bind gives None when ActiveKeySchedule or Transcript is None, and that case becomes an
    // InternalError result.
    Optional<TrafficKeyStateBase> masterSecret = MaybeExtensions.Bind<TrafficKeyStateBase, HashService, TrafficKeyStateBase>(this.ActiveKeySchedule, new Converter2<TrafficKeyStateBase, Optional<HashService>>(this.GetTranscript), new Func<TrafficKeyStateBase, HashService, TrafficKeyStateBase>(this.CreateMasterSecret));
    return masterSecret.Match<Tls13Result<TrafficKeyStateBase>>(
      secret => OutcomeExtensions.CastValue<TrafficKeyStateBase>(secret),
      () => (Tls13Result<TrafficKeyStateBase>) Tls13Error.InternalError(Optional<Exception>.None));
  }

  /// <summary>
  /// Ignores its argument; it only adapts Transcript to the converter shape Bind expects.
  /// </summary>
  private Optional<HashService> GetTranscript(TrafficKeyStateBase keySchedule) => this.Transcript;

  private TrafficKeyStateBase CreateMasterSecret(TrafficKeyStateBase keySchedule, HashService hashService) => this.keyScheduleService.DeriveApplicationKeySchedule(keySchedule, hashService);
}
