/*
 * Base class for wrappers around another ISessionCache: each public member forwards to the
 * instance given to the constructor, and subclasses can override the virtual ones. The
 * CreateSession overloads cast the wrapped object to CachedSession, so it must implement that
 * interface or the call throws InvalidCastException. Dispose runs the Dispose(bool) hook first and
 * then disposes the wrapped instance.
 */
using System;
using System.Collections.Concurrent;

internal abstract class PskServiceDecorator
    : ISessionCache, CachedSession, ClockSource, IDisposable, SessionCacheBase
{
    #region Instance field declarations

    private readonly ISessionCache _pskSessionTicketServiceImpl;

    #endregion
    #region Constructors/destructors

    protected PskServiceDecorator(ISessionCache serverPskServiceImpl)
    {
        if (serverPskServiceImpl == null)
            throw new ArgumentNullException(nameof(serverPskServiceImpl));
        _pskSessionTicketServiceImpl = serverPskServiceImpl;
    }

    #endregion

    #region Instance methods

    public virtual SessionTicket CreateSessionTicket (
        NewSessionTicket newSessionTicket,
        TrafficKeyStateBase keySchedule,
        ResumableSession originalSessionData
    )
    {
        return _pskSessionTicketServiceImpl.CreateSessionTicket(
              newSessionTicket
            , keySchedule
            , originalSessionData
        );
    }

    public virtual OneOrMany<PskTicketWithKeySchedule> CreatePskTickets(OneOrMany<SessionTicket> ticketCandidates, ByteSegment<byte> clientHello, RecordCounter recordCounter)
    {
        return _pskSessionTicketServiceImpl.CreatePskTickets(
              ticketCandidates
            , clientHello
            , recordCounter
        );
    }

    public virtual SessionTicket CreateSession (ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule)
    {
        return ((CachedSession)_pskSessionTicketServiceImpl).CreateSession(tlsOriginalSessionData, keySchedule);
    }
    
    public virtual SessionTicket CreateSession(ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule,
        KeyPolicy policy)
    {
        return ((CachedSession)_pskSessionTicketServiceImpl).CreateSession(tlsOriginalSessionData, keySchedule, policy);
    }
    
    public virtual Optional<SessionTicket> RemoveSession(ByteSegment<byte> sessionId)
    {
        return _pskSessionTicketServiceImpl.RemoveSession(sessionId);
    }

    /// <summary>
    /// Not virtual, so subclasses cannot override lookup.
    /// </summary>
    public Optional<SessionTicket> FindSession (ByteSegment<byte> sessionId)
    {
        return _pskSessionTicketServiceImpl.FindSession(sessionId);
    }

    public virtual ConcurrentDictionary<Guid, SessionTicket> Sessions =>
        _pskSessionTicketServiceImpl.Sessions;

    public void Dispose()
    {
        // The hook runs while the wrapped cache is still undisposed, so a subclass can use it
        // inside Dispose(bool). There is no guard here, so a second Dispose call reaches the
        // wrapped instance again.
        Dispose(true);
        _pskSessionTicketServiceImpl.Dispose();
    }

    /// <summary>
    /// Empty hook for subclasses; disposing is true when called from Dispose.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    public virtual void StoreSession (byte[] sessionID, TlsSessionCache session)
    {
        _pskSessionTicketServiceImpl.StoreSession(sessionID, session);
    }

    public virtual TlsSessionCache GetSession (byte[] sessionID)
    {
        return _pskSessionTicketServiceImpl.GetSession(sessionID);
    }

    #endregion
}
