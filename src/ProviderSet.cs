/// <summary>
/// Collects optional overrides for the services a handshake needs, one settable Optional slot per
/// service type, such as CipherSuiteProviderBase, CertificateSigner2, IKeyScheduleService,
/// MessageSerializer and ClockSource. A new set starts with every slot at Optional&lt;T&gt;.qfw.
/// StateFactory reads each slot with jst, passing its own instance as the alternative, both when
/// the factory is built and again for each state it creates. Release disposes the services held in
/// the slots unless keepProviders is set.
/// </summary>
class ProviderSet
{
    /// <summary>
    /// Like every slot property, a plain pass-through to its backing field: setting it replaces the
    /// old value without disposing it.
    /// </summary>
    public Optional<CipherSuiteProviderBase> Nonce
    {
        get => nonce;
        set => nonce = value;
    }

    public Optional<CertificateSigner2> Hasher
    {
        get => hasher;
        set => hasher = value;
    }

    public Optional<IHandshakeMessage> Packer
    {
        get => packer;
        set => packer = value;
    }

    public Optional<HandlerBase> Padding
    {
        get => padding;
        set => padding = value;
    }

    public Optional<IHandshakeSecretDeriverProvider> KeyProvider
    {
        get => keyProvider;
        set => keyProvider = value;
    }

    public Optional<HashServiceProvider> Buffers
    {
        get => buffers;
        set => buffers = value;
    }

    public Optional<IKeyScheduleService> Timer
    {
        get => timer;
        set => timer = value;
    }

    public Optional<KeyPairGenerator> Records
    {
        get => records;
        set => records = value;
    }

    public Optional<FinishedVerifierBase> Sessions
    {
        get => sessions;
        set => sessions = value;
    }

    public Optional<HeartbeatSender> Heartbeats
    {
        get => heartbeats;
        set => heartbeats = value;
    }

    public Optional<MessageSerializer> Codecs
    {
        get => codecs;
        set => codecs = value;
    }

    public Optional<Reserved> Reserved
    {
        get => reserved;
        set => reserved = value;
    }

    public Optional<ClockSource> Clock
    {
        get => clock;
        set => clock = value;
    }

    public Optional<CachedSession> Limiter
    {
        get => limiter;
        set => limiter = value;
    }

    public Optional<TlsConnectionInfo> Compressor
    {
        get => compressor;
        set => compressor = value;
    }

    public Optional<BinderEntryService> Parser
    {
        get => parser;
        set => parser = value;
    }

    /// <summary>
    /// keepProviders is readonly and only this constructor assigns it, setting it to false.
    /// </summary>
    public ProviderSet()
    {
        Nonce = Optional<CipherSuiteProviderBase>.qfw;
        keepProviders = false;
        Buffers = Optional<HashServiceProvider>.qfw;
        Hasher = Optional<CertificateSigner2>.qfw;
        Packer = Optional<IHandshakeMessage>.qfw;
        Padding = Optional<HandlerBase>.qfw;
        KeyProvider = Optional<IHandshakeSecretDeriverProvider>.qfw;
        Timer = Optional<IKeyScheduleService>.qfw;
        Records = Optional<KeyPairGenerator>.qfw;
        Sessions = Optional<FinishedVerifierBase>.qfw;
        Heartbeats = Optional<HeartbeatSender>.qfw;
        Codecs = Optional<MessageSerializer>.qfw;
        Reserved = Optional<Reserved>.qfw;
        Clock = Optional<ClockSource>.qfw;
        Limiter = Optional<CachedSession>.qfw;
        Compressor = Optional<TlsConnectionInfo>.qfw;
        Parser = Optional<BinderEntryService>.qfw;
    }

    /// <summary>
    /// One static instance, built when the type initializes and returned on every access; setting a
    /// slot on it changes that slot for every other user of Shared.
    /// </summary>
    public static ProviderSet Shared => shared;

    /// <summary>
    /// Disposes each slot whose qfv is true, in a fixed order; the Padding, Codecs, Reserved and
    /// Compressor slots are never disposed here, and no slot is cleared afterwards, so a later
    /// Release reaches the same objects again.
    /// </summary>
    public void Release()
    {
        Optional<CachedSession> sessionLimiter;
        if (keepProviders) return;
        if (Nonce.qfv) Nonce.jsp().Dispose();
        if (Hasher.qfv) Hasher.jsp().Dispose();
        if (Packer.qfv) Packer.jsp().Dispose();
        if (KeyProvider.qfv) KeyProvider.jsp().Dispose();
        if (Buffers.qfv) Buffers.jsp().Dispose();
        if (Timer.qfv) Timer.jsp().Dispose();
        if (Records.qfv) Records.jsp().Dispose();
        if (Sessions.qfv) Sessions.jsp().Dispose();
        if (Clock.qfv) Clock.jsp().Dispose();
        sessionLimiter = Limiter;
        if (sessionLimiter.qfv) sessionLimiter.jsp().Dispose();
        if (Parser.qfv) Parser.jsp().Dispose();
        if (Clock.qfv) Clock.jsp().Dispose();
        if (Heartbeats.qfv) Heartbeats.jsp().Dispose();
        sessionLimiter = Limiter;
        if (sessionLimiter.qfv) sessionLimiter.jsp().Dispose();
    }

    /// <summary>
    /// Built by the parameterless constructor, so all its slots start at qfw.
    /// </summary>
    private static readonly ProviderSet shared = new();
    /// <summary>
    /// When true, Release returns at once and leaves every provider undisposed.
    /// </summary>
    private readonly bool keepProviders;
    private Optional<CipherSuiteProviderBase> nonce;
    private Optional<CertificateSigner2> hasher;
    private Optional<IHandshakeMessage> packer;
    private Optional<HandlerBase> padding;
    private Optional<IHandshakeSecretDeriverProvider> keyProvider;
    private Optional<HashServiceProvider> buffers;
    private Optional<IKeyScheduleService> timer;
    private Optional<KeyPairGenerator> records;
    private Optional<FinishedVerifierBase> sessions;
    private Optional<HeartbeatSender> heartbeats;
    private Optional<MessageSerializer> codecs;
    private Optional<Reserved> reserved;
    private Optional<ClockSource> clock;
    private Optional<CachedSession> limiter;
    private Optional<TlsConnectionInfo> compressor;
    private Optional<BinderEntryService> parser;
}
