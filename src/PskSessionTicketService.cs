/*
 * Issues and caches resumption tickets keyed by a random GUID that also serves as the ticket
 * bytes. CreateSession builds a NewSessionTicket (random age-add, counter nonce, lifetime
 * shortened by the age of any resumed ticket) and has the wrapped ClockSource turn it into a
 * SessionTicket. It caches that ticket unless the policy sets NoEarlyData. FindSession,
 * RemoveSession, StoreSession and GetSession address the cache by the same 16-byte GUID. Dispose
 * clears the cache, and afterward the members that call ThrowIfDisposed throw.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

internal class PskSessionTicketService : ISessionCache, CachedSession, ClockSource, IDisposable, SessionCacheBase
{
    #region Instance field declarations

    private bool _isDisposed;
    /// <summary>
    /// Does the actual ticket and PSK work; CreateSessionTicket and CreatePskTickets only check
    /// disposal and forward to it.
    /// </summary>
    private readonly ClockSource _pskSessionTicketServiceImpl;
    private readonly RandomBase _randomBytesGenerator;
    private readonly uint _ticketLifeTimeInSeconds;
    private readonly ConcurrentDictionary<Guid, SessionTicket> _serverSessionTicketsCache;
    /// <summary>
    /// Nonce counter shared across threads and advanced only by Interlocked.Increment.
    /// </summary>
    private int _ticketIndex;

    #endregion

    #region Constructors/destructors

    public PskSessionTicketService(
        ClockSource pskSessionTicketService
        , RandomBase randomBytesGenerator
        , uint ticketLifeTimeInSeconds = 3600u
    )
    {
        if (pskSessionTicketService == null)
            throw new ArgumentNullException(nameof(pskSessionTicketService));
        if (randomBytesGenerator == null)
            throw new ArgumentNullException(nameof(randomBytesGenerator));
        // The parameter is unsigned, so this rejects only zero.
        if (ticketLifeTimeInSeconds <= 0)
            throw new ArgumentException(nameof(ticketLifeTimeInSeconds));

        _pskSessionTicketServiceImpl = pskSessionTicketService;
        _randomBytesGenerator = randomBytesGenerator;
        _ticketLifeTimeInSeconds = ticketLifeTimeInSeconds;
        _ticketIndex = 0;

        _isDisposed = false;
        _serverSessionTicketsCache = new ConcurrentDictionary<Guid, SessionTicket>();
    }

    #endregion

    #region Instance properties/indexers

    public virtual ConcurrentDictionary<Guid, SessionTicket> Sessions
    {
        get
        {
            ThrowIfDisposed();

            return _serverSessionTicketsCache;
        }
    }

    #endregion

    #region Instance methods

    public virtual SessionTicket CreateSessionTicket (
        NewSessionTicket newSessionTicket
        , TrafficKeyStateBase keySchedule
        , ResumableSession originalSessionData
    )
    {
        ThrowIfDisposed();

        return _pskSessionTicketServiceImpl.CreateSessionTicket(
              newSessionTicket
            , keySchedule
            , originalSessionData
        );
    }

    public virtual OneOrMany<PskTicketWithKeySchedule> CreatePskTickets(OneOrMany<SessionTicket> ticketCandidates, ByteSegment<byte> clientHello,
        RecordCounter recordCounter)
    {
        ThrowIfDisposed();

        return _pskSessionTicketServiceImpl.CreatePskTickets(
              ticketCandidates
            , clientHello
            , recordCounter
        );
    }

    public SessionTicket CreateSession (ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule)
    {
        // Uses KeyPolicy.Default2, so that value's NoEarlyData bit decides whether the ticket is
        // cached.
        return CreateSession(tlsOriginalSessionData, keySchedule, KeyPolicy.Default2);
    }

    public virtual SessionTicket CreateSession(ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule,
        KeyPolicy policy)
    {
        ThrowIfDisposed();

        if (tlsOriginalSessionData == null)
            throw new ArgumentNullException(nameof(tlsOriginalSessionData));
        if (keySchedule == null)
            throw new ArgumentNullException(nameof(keySchedule));

        uint ageAdd = _randomBytesGenerator.NextUInt32();
        // The first call yields 1, encoded as four bytes in the machine's byte order, and each
        // later call yields the next value. After int.MaxValue the counter wraps to int.MinValue.
        byte[] nonce = BitConverter.GetBytes(Interlocked.Increment(ref _ticketIndex));
        // The GUID is both the cache key and, via ToByteArray, the 16-byte ticket, which is why
        // lookups require exactly 16 bytes.
        Guid ticketId = Guid.NewGuid();
        uint lifetime = _ticketLifeTimeInSeconds;

        Optional<SessionTicket> selectedPskTicket = tlsOriginalSessionData.SelectedPskTicket;
        if (selectedPskTicket.HasValue)
        {
            double ageInSeconds = selectedPskTicket.GetValue().Age.TotalSeconds;
            // Lifetime is reduced by the age of the resumed ticket. With 3600 s and an age of
            // 1000.4 s it becomes (uint)2599.6 = 2599; an age of 3600 s or more gives 0.
            lifetime = ageInSeconds >= lifetime ? 0u : (uint)(lifetime - ageInSeconds);
        }

        NewSessionTicket newSessionTicket = new NewSessionTicket(lifetime, ageAdd, (ByteSegment<byte>)nonce, (ByteSegment<byte>)ticketId.ToByteArray());
        SessionTicket sessionTicket = CreateSessionTicket(newSessionTicket, keySchedule, tlsOriginalSessionData);
        // The ticket is returned either way, but it is cached, and so findable later, only when
        // NoEarlyData is clear.
        if (policy.IsFlagClear())
            _serverSessionTicketsCache.TryAdd(ticketId, sessionTicket);

        return sessionTicket;
    }

    public virtual Optional<SessionTicket> RemoveSession(ByteSegment<byte> sessionId)
    {
        ThrowIfDisposed();

        // Input of any other length cannot match a GUID key, so it is treated as a miss rather
        // than an error.
        if (sessionId.Count != 16)
            return Optional<SessionTicket>.None;

        Guid guid = new Guid(sessionId.ToArray());
        SessionTicket sessionTicket;
        _serverSessionTicketsCache.TryRemove(guid, out sessionTicket);
        return (Optional<SessionTicket>)sessionTicket;
    }

    public virtual Optional<SessionTicket> FindSession(ByteSegment<byte> sessionId)
    {
        ThrowIfDisposed();

        if (sessionId.Count != 16)
            return Optional<SessionTicket>.None;

        Guid guid = new Guid(sessionId.ToArray());
        return CollectionUtil.GetOptional(_serverSessionTicketsCache, guid);
    }

    #endregion

    #region IDisposable members

    public void Dispose()
    {
        // Repeated Dispose calls return here, so the cache is cleared only once.
        if (_isDisposed)
            return;

        Dispose(true);
        _isDisposed = true;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            _serverSessionTicketsCache.Clear();
    }

    #endregion

    #region Private methods

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
            ExceptionHelper2.ThrowDisposed(GetType());
    }

    #endregion

    public void StoreSession(byte[] sessionID, TlsSessionCache session)
    {
        if (sessionID == null)
            throw new ArgumentNullException(nameof(sessionID));
        if (session == null)
            throw new ArgumentNullException(nameof(session));
        // The ID becomes the GUID key, so it must have the same 16-byte form that CreateSession
        // uses.
        if (sessionID.Length != 16)
            throw new ArgumentException(nameof(sessionID));
        if (!session.HasTicket)
            throw new ArgumentException(nameof(session));

        Guid guid = new Guid(sessionID);
        SessionTicket sessionTicket = session.Ticket.GetValue();
        // Unlike CreateSession, which ignores a failed TryAdd, a duplicate key here throws.
        if (!_serverSessionTicketsCache.TryAdd(guid, sessionTicket))
            throw new ArgumentException("Duplicate sessionId.");
    }

    public TlsSessionCache GetSession(byte[] sessionID)
    {
        // Goes through FindSession, so a wrong-length ID or a miss yields null, and a disposed
        // service throws.
        return FindSession((ByteSegment<byte>)sessionID).Map(sessionTicket => new TlsSessionCache(sessionTicket)).GetOrDefault(null);
    }

}
