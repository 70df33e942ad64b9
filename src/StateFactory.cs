/*
 * Builds handshake state objects by StateId: a dictionary maps each StateId to a factory method,
 * and CreateClientState, CreateServerState and CreateNextState look the id up and invoke it. The
 * constructor resolves every shared service once, taking the ProviderSet's slot through jst with a
 * locally built default. Each factory method resolves its services again against the ProviderSet
 * passed to that call, falling back to the instance fields, so a single call can override
 * individual services. Most states receive the previous state in their constructor, and after
 * Dispose the creation methods here throw.
 */
using System;
using System.Collections.Generic;

class StateFactory : HandshakeContext3, IDisposable
{
    /// <summary>
    /// These overloads use the static defaultProviders, whose slots all start at qfw, so services
    /// come from this factory's own fields unless that shared set was changed.
    /// </summary>
    public Certificate2 CreateClientState(int limit, IScopedLogger log) => CreateClientState(limit, defaultProviders, log);

    public Certificate2 CreateServerState(int limit, IScopedLogger log) => CreateServerState(limit, defaultProviders, log);

    /// <summary>
    /// Starts the client side from no previous state with StateId.sai; the as-cast yields null if
    /// the mapped factory returns another type, and ConfigureRecordLimits would then throw
    /// NullReferenceException. log is checked before any state is created.
    /// </summary>
    public virtual Certificate2 CreateClientState(int limit, ProviderSet providers, IScopedLogger log)
    {
        EnsureNotDisposed();
        if (log == null) throw new ArgumentNullException("log");

        var state = CreateState(null, StateId.sai, providers) as ClientKeyShareHandshake;

        // The second limit is the TicketAge of providers.Compressor when that slot has qfv set,
        // otherwise null; the factory's own connectionInfo is not consulted here.
        state.ConfigureRecordLimits(limit, (providers.Compressor.qfv ? providers.Compressor.jsp().TicketAge : default(int?)));
        state.Logger = log;
        return state;
    }

    /// <summary>
    /// Server counterpart using StateId.sar and a PskSessionTicketHandler, with the same null and
    /// cast behavior as the client method.
    /// </summary>
    public virtual Certificate2 CreateServerState(int limit, ProviderSet providers, IScopedLogger log)
    {
        EnsureNotDisposed();
        if (log == null) throw new ArgumentNullException("log");

        var state = CreateState(null, StateId.sar, providers) as PskSessionTicketHandler;

        state.SetTicketLimits(limit, (providers.Compressor.qfv ? providers.Compressor.jsp().TicketAge : default(int?)));
        state.Logger = log;
        return state;
    }

    /// <summary>
    /// previous is explicitly cast to HandshakeConnectionState, so passing any other Certificate2
    /// throws InvalidCastException; this virtual overload uses defaultProviders.
    /// </summary>
    public virtual Certificate2 CreateNextState(Certificate2 previous, StateId id)
    {
        EnsureNotDisposed();
        return CreateState((HandshakeConnectionState)previous, id, defaultProviders);
    }

    public Certificate2 CreateNextState(Certificate2 previous, StateId id, ProviderSet providers)
    {
        EnsureNotDisposed();
        return CreateState((HandshakeConnectionState)previous, id, providers);
    }

    /// <summary>
    /// disposed is set only after Dispose(true) returns, so if one of the releases throws, a later
    /// call starts the whole sequence again.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        Dispose(true);
        disposed = true;
    }

    /// <summary>
    /// Releases the service fields in a fixed order; serializer, handler and connectionInfo are
    /// left undisposed. Clearing factories means any later lookup finds no factory, though
    /// EnsureNotDisposed stops the public calls first.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        cipherSuites.Dispose();
        keyPairGenerator.Dispose();
        binderEntries.Dispose();
        clock.Dispose();
        finishedVerifier.Dispose();
        sessionCache.Dispose();
        heartbeatSender.Dispose();
        secretDeriverProvider.Dispose();
        handshakeMessage.Dispose();
        signer.Dispose();
        hashServices.Dispose();
        keySchedule.Dispose();
        factories.Clear();
    }

    protected virtual void EnsureNotDisposed()
    {
        if (disposed) ExceptionHelper2.ThrowDisposed(GetType());
    }

    /// <summary>
    /// TryGetValue's result is ignored: for a StateId with no entry, factory is null and invoking
    /// it throws NullReferenceException instead of a lookup error.
    /// </summary>
    private Certificate2 CreateState(HandshakeConnectionState previous, StateId id, ProviderSet providers)
    {
        factories.TryGetValue(id, out var factory);
        return factory(previous, providers);
    }

    /// <summary>
    /// Builds a fresh router on each call, mapping ten HandshakeType2 values to their
    /// MessageSerializer. The constructor evaluates this as the argument to jst, so a router is
    /// built even when providers.Codecs holds a value.
    /// </summary>
    private static MessageSerializer CreateMessageSerializer() => new HandshakeMessageRouter(
        new Dictionary<HandshakeType2, MessageSerializer>
        {
            [HandshakeType2.Certificate] = new NullCodec(),
            [HandshakeType2.CertificateRequest] = new AesCodec(),
            [HandshakeType2.CertificateVerify] = new GcmCodec(),
            [HandshakeType2.ClientHello] = new ChachaCodec(),
            [HandshakeType2.ServerHello] = new ServerHelloWriter(),
            [HandshakeType2.EncryptedExtensions] = new CbcCodec(),
            [HandshakeType2.EndOfEarlyData] = new XorCodec(),
            [HandshakeType2.Finished] = new HelloExtensionsSerializer(),
            [HandshakeType2.KeyUpdate] = new SingleByteMessageWriter(),
            [HandshakeType2.NewSessionTicket] = new EncryptedExtensionsWriter()
        });

    /// <summary>
    /// Static and shared by every StateFactory, by the parameterless constructor and by the
    /// overloads that take no ProviderSet.
    /// </summary>
    private static readonly ProviderSet defaultProviders = new();
    private readonly CipherSuiteProviderBase cipherSuites;
    private readonly CertificateSigner2 signer;
    /// <summary>
    /// Maps each StateId to the instance method that builds its state; the delegates are bound to
    /// this instance, so each state is created with this factory as its first argument.
    /// </summary>
    private readonly Dictionary<StateId, Func<HandshakeConnectionState, ProviderSet, HandshakeConnectionState>> factories;
    private readonly IHandshakeSecretDeriverProvider secretDeriverProvider;
    private readonly MessageSerializer serializer;
    private readonly HashServiceProvider hashServices;
    private readonly IKeyScheduleService keySchedule;
    private readonly KeyPairGenerator keyPairGenerator;
    private readonly FinishedVerifierBase finishedVerifier;
    private readonly HeartbeatSender heartbeatSender;
    private readonly ClockSource clock;
    private readonly BinderEntryService binderEntries;
    private readonly CachedSession sessionCache;
    private readonly IHandshakeMessage handshakeMessage;
    private readonly HandlerBase handler;
    private readonly TlsConnectionInfo connectionInfo;
    private bool disposed;

    /// <summary>
    /// Order matters: hashServices, secretDeriverProvider and cipherSuites are resolved before the
    /// services built from them, keySchedule before the PskTicketProcessor default for clock, and
    /// clock before the session cache that wraps it. Each jst call's default is constructed even
    /// when the slot supplies a value.
    /// </summary>
    public StateFactory(ProviderSet providers)
    {
        hashServices = providers.Buffers.jst(new HashServiceFactory());
        cipherSuites = providers.Nonce.jst(new AeadCipherSuiteRegistry());
        secretDeriverProvider = providers.KeyProvider.jst(new KeyFactory());
        signer = providers.Hasher.jst(new TlsCertificateVerify());
        factories = new Dictionary<StateId, Func<HandshakeConnectionState, ProviderSet, HandshakeConnectionState>>
        {
            [StateId.sai] = CreateClientKeyShare,
            [StateId.saj] = CreateClientWaitForServerHello,
            [StateId.sak] = CreateEncryptedExtensions,
            [StateId.sam] = CreateSignatureAlgorithms,
            [StateId.san] = CreateExtension,
            [StateId.sao] = CreateClientWaitForCertificateVerify,
            [StateId.sal] = CreateVerify,
            [StateId.sap] = CreateCertificate,
            [StateId.saq] = CreateClose,
            [StateId.sar] = CreatePskSessionTicket,
            [StateId.sas] = CreateServerReceivedClientHello,
            [StateId.sat] = CreateServerHandshake,
            [StateId.sav] = CreateClientHello,
            [StateId.sax] = CreateClientCertificate,
            [StateId.say] = CreateCertificateVerify,
            [StateId.saw] = CreateClientWaitForFinished,
            [StateId.saz] = CreateServerKeySchedule,
            [StateId.sba] = CreateClientKeyScheduleStub
        };
        keySchedule = providers.Timer.jst(new Tls13KeySchedule(secretDeriverProvider, cipherSuites));
        finishedVerifier = providers.Sessions.jst(new FinishedVerifier(hashServices));
        serializer = providers.Codecs.jst(CreateMessageSerializer());
        binderEntries = providers.Parser.jst(new PskBinderCalculator(hashServices));
        heartbeatSender = providers.Heartbeats.jst(new FinishedVerifier(hashServices));
        clock = providers.Clock.jst(new PskTicketProcessor(hashServices, keySchedule, UtcClock.GetClock()));
        // The default cache wraps a PskSessionTicketService that shares clock and gets its own
        // RandomSource.
        sessionCache = providers.Limiter.jst(new BoundedItemCache(new PskSessionTicketService(clock, new RandomSource(), 3600), 100, 50));
        handler = providers.Padding.jst(new SpecificImplementationBase());
        keyPairGenerator = providers.Records.jst(new KeyShareGenerator());
        handshakeMessage = providers.Packer.jst(new TlsCertificateVerify());
        connectionInfo = providers.Compressor.jst(NullLimit.Instance);
        disposed = false;
    }

    /// <summary>
    /// Uses the shared defaultProviders, so every service is the built-in default unless that
    /// static set was changed.
    /// </summary>
    public StateFactory() : this(defaultProviders)
    {
    }

    /// <summary>
    /// Each factory method prefers the matching slot of the per-call providers and falls back to
    /// the field; here binderEntries is passed without consulting providers.Parser, and previous is
    /// ignored because this is a starting state.
    /// </summary>
    HandshakeConnectionState CreateClientKeyShare(HandshakeConnectionState previous, ProviderSet providers) => new ClientKeyShareHandshake(this, providers.Codecs.jst(serializer), -1, new RandomSource(), providers.Records.jst(keyPairGenerator), providers.Clock.jst(clock), binderEntries);

    /// <summary>
    /// previous is passed into the new state, linking it to the state it follows.
    /// </summary>
    HandshakeConnectionState CreateClientWaitForServerHello(HandshakeConnectionState previous, ProviderSet providers) => new ClientWaitForServerHelloState(this, previous, providers.Codecs.jst(serializer), providers.Records.jst(keyPairGenerator), providers.Buffers.jst(hashServices), providers.Timer.jst(keySchedule),
        providers.Parser.jst(binderEntries), providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateEncryptedExtensions(HandshakeConnectionState previous, ProviderSet providers) => new EncryptedExtensionsHandler(this, previous, providers.Codecs.jst(serializer), providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateSignatureAlgorithms(HandshakeConnectionState previous, ProviderSet providers) => new SignatureAlgorithmsHandshake(this, providers.Codecs.jst(serializer), previous);

    HandshakeConnectionState CreateExtension(HandshakeConnectionState previous, ProviderSet providers) => new ExtensionHandshake(this, previous, providers.Codecs.jst(serializer), StateId.san);

    HandshakeConnectionState CreateClientWaitForCertificateVerify(HandshakeConnectionState previous, ProviderSet providers) => new ClientWaitForCertificateVerifyState(this, previous, providers.Codecs.jst(serializer), providers.Hasher.jst(signer), providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateVerify(HandshakeConnectionState previous, ProviderSet providers) => new VerifyState(this, previous, providers.Codecs.jst(serializer), providers.Timer.jst(keySchedule), providers.Sessions.jst(finishedVerifier), providers.Hasher.jst(signer),
        providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateCertificate(HandshakeConnectionState previous, ProviderSet providers) => new CertificateState(this, previous, providers.Codecs.jst(serializer), providers.Timer.jst(keySchedule), providers.Hasher.jst(signer), providers.Sessions.jst(finishedVerifier), providers.Clock.jst(clock),
        providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateClose(HandshakeConnectionState previous, ProviderSet providers) => new CloseState(this, previous, providers.Codecs.jst(serializer));

    /// <summary>
    /// The server starting state; previous is ignored, as in CreateClientKeyShare.
    /// </summary>
    HandshakeConnectionState CreatePskSessionTicket(HandshakeConnectionState previous, ProviderSet providers) => new PskSessionTicketHandler(this, providers.Codecs.jst(serializer), providers.Clock.jst(clock), -1);

    HandshakeConnectionState CreateServerReceivedClientHello(HandshakeConnectionState previous, ProviderSet providers) => new ServerReceivedClientHelloState(this, providers.Codecs.jst(serializer), previous, providers.Buffers.jst(hashServices), providers.Limiter.jst(sessionCache), providers.Padding.jst(handler),
        providers.Records.jst(keyPairGenerator));

    /// <summary>
    /// Receives the widest set of services, resolved one by one against providers, plus a fresh
    /// RandomSource per state.
    /// </summary>
    HandshakeConnectionState CreateServerHandshake(HandshakeConnectionState previous, ProviderSet providers) => new Tls13ServerHandshake(this, providers.Codecs.jst(serializer), previous, new RandomSource(), providers.Records.jst(keyPairGenerator), providers.Timer.jst(keySchedule), providers.Buffers.jst(hashServices),
        providers.Packer.jst(handshakeMessage), providers.Heartbeats.jst(heartbeatSender), providers.Parser.jst(binderEntries), providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateClientHello(HandshakeConnectionState previous, ProviderSet providers) => new ClientHelloHandler(this, providers.Codecs.jst(serializer), previous);

    HandshakeConnectionState CreateClientCertificate(HandshakeConnectionState previous, ProviderSet providers) => new ClientCertificateHandler(this, providers.Codecs.jst(serializer), previous);

    HandshakeConnectionState CreateCertificateVerify(HandshakeConnectionState previous, ProviderSet providers) => new CertificateVerifyHandler(this, providers.Codecs.jst(serializer), previous, providers.Packer.jst(handshakeMessage), providers.Compressor.jst(connectionInfo));

    HandshakeConnectionState CreateClientWaitForFinished(HandshakeConnectionState previous, ProviderSet providers) => new ClientWaitForFinishedState(this, providers.Codecs.jst(serializer), previous, providers.Heartbeats.jst(heartbeatSender), providers.Timer.jst(keySchedule), providers.Compressor.jst(connectionInfo));

    /// <summary>
    /// Shares the session cache, taken through providers.Limiter or the field.
    /// </summary>
    HandshakeConnectionState CreateServerKeySchedule(HandshakeConnectionState previous, ProviderSet providers) => new ServerKeySchedule(this, providers.Codecs.jst(serializer), previous, providers.Timer.jst(keySchedule), providers.Limiter.jst(sessionCache));

    /// <summary>
    /// Needs only the serializer and the previous state.
    /// </summary>
    HandshakeConnectionState CreateClientKeyScheduleStub(HandshakeConnectionState previous, ProviderSet providers) => new ClientKeyScheduleStub(this, previous, providers.Codecs.jst(serializer));
}
