/*
 * Acts as the server's starting state for a TLS 1.3 handshake. A ServerHandshakeStart message is
 * handled, its settings are kept as ConnectionOptions and its session cache is bound, and the
 * handler remains the current state. A ClientHello is then handled and leads to a
 * ReceivedClientHello state, reusing one already present in StateHistory.
 */
using System;
using System.Linq;

internal class PskSessionTicketHandler : HandshakeConnectionState
{
    const string FailUnknownSessionCache = "Unknown object in 'TlsParameters.Tls13ServerSessionCache'. Object does not support IServerPskSessionTicketService interface.";

    /// <summary>
    /// Given to a SessionCacheProxy the first time that proxy is used; the constructor rejects
    /// null.
    /// </summary>
    readonly ClockSource pskSessionTicketService;

    /// <summary>
    /// Initializes a new instance of the <see cref="PskSessionTicketHandler"/> class.
    /// </summary>
    public PskSessionTicketHandler(HandshakeContext3 context, MessageSerializer serializer, ClockSource pskSessionTicketService, int ticketLimit)
        : base(context, serializer, EndPointRole.Server, StateId.ServerStart, ticketLimit, Optional<HashService>.None)
    {
        if (pskSessionTicketService == null)
            throw new ArgumentNullException(nameof(pskSessionTicketService));

        this.pskSessionTicketService = pskSessionTicketService;
    }

    public void SetTicketLimits(int ticketLimit, int? maxFragmentLength)
    {
        HandshakeRandom = ticketLimit;
        MaxFragmentLength = maxFragmentLength;
    }

    protected override Tls13Result<NextState> DispatchMessage(ServerHandshakeStartMessage message)
    {
        return OutcomeExtensions.BindThenMap(
            OutcomeExtensions.BindThenMap(
                HandleMessage(message),
                handled => StoreConnectionOptions(message.Settings),
                (handled, stored) => new { handled, stored }),
            x => ApplySessionCache(message.Settings),
            (x, applied) => new NextState(this));
    }

    protected override Tls13Result<NextState> DispatchMessage(ClientHelloMessage2 message)
    {
        return OutcomeExtensions.Map(HandleMessage(message), handled =>
        {
            // SingleOrDefault throws if the history holds more than one ReceivedClientHello state;
            // with none, a new one is created.
            Certificate2 next = StateHistory.SingleOrDefault(state => state.StateId == StateId.ReceivedClientHello)
                ?? StateFactory.CreateNextState(this, StateId.ReceivedClientHello, Profile);
            return new NextState(next);
        });
    }

    /// <summary>
    /// A missing cache is not an error. A proxy is initialized with the service only once and its
    /// CachedSession is then bound, while a plain CachedSession is wrapped in an Optional. Any
    /// other cache type becomes an internal error.
    /// </summary>
    Tls13Result<Unit> ApplySessionCache(ClientHelloMessage settings)
    {
        if (settings.SessionCache.IsNone)
            return Unit.Value;

        SessionCacheBase cache = settings.SessionCache.GetValue();

        var proxy = cache as SessionCacheProxy;
        if (proxy != null)
        {
            if (!proxy.IsCreated)
                proxy.Initialize(pskSessionTicketService);
            settings.CacheBinding.Session = proxy.CachedSession;
            return Unit.Value;
        }

        var session = cache as CachedSession;
        if (session != null)
        {
            settings.CacheBinding.Session = new Optional<CachedSession>(session);
            return Unit.Value;
        }

        return Tls13Error.InternalError(new InvalidOperationException(FailUnknownSessionCache));
    }

    Tls13Result<Unit> StoreConnectionOptions(ClientHelloMessage settings)
    {
        ConnectionOptions = settings;
        return Unit.Value;
    }
}
