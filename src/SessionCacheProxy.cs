using System;
using System.Threading;

/// <summary>
/// <see cref="ISessionCache"/> wrapper that allows pluging-in real TLS session cache when availble.
/// </summary>
internal class SessionCacheProxy : SessionCacheBase, IDisposable
{
    #region Private fields
    private const string _alreadySpecifiedMessage = "Real TLS session cache already created.";
    private readonly int _maxCacheItems;
    private readonly int _maxCacheItemsTolerance;
    private readonly int _sessionLifeTimeInSeconds;
    private ISessionCache _realSessionCache;
    private bool _isDisposed;
    #endregion


    #region Ctor & Dispose
    /// <summary>
    /// Initialize <see cref="SessionCacheProxy"/> with the given <paramref name="sessionLifeTimeInSeconds"/>
    /// parameter that sets the limitation to the cached session life time.
    /// </summary>
    /// <param name="maxCacheItems">The maximum number of items for session caching.</param>
    /// <param name="maxCacheItemsTolerance">The band of items tolerance that if passed when cleaning up, the cleanup in separate thread will be forced.</param>
    /// <param name="sessionLifeTimeInSeconds">The maximum alleged life time in seconds of a TLS session within this instance.</param>
    public SessionCacheProxy(int maxCacheItems = 100, int maxCacheItemsTolerance = 50, int sessionLifeTimeInSeconds = 3600)
    {
        if (maxCacheItems <= 0)
        {
            // All three limits must be positive; zero or negative values throw.
            throw new ArgumentException(nameof(maxCacheItems));
        }

        if (maxCacheItemsTolerance <= 0)
        {
            throw new ArgumentException("maxCacheItemTolerance");
        }

        if (sessionLifeTimeInSeconds <= 0)
        {
            throw new ArgumentException(nameof(sessionLifeTimeInSeconds));
        }

        // Settings
        _maxCacheItems = maxCacheItems;
        // This many extra items are allowed above maxCacheItems before cleanup is forced, for
        // example 100 + 50.
        _maxCacheItemsTolerance = maxCacheItemsTolerance;
        _sessionLifeTimeInSeconds = sessionLifeTimeInSeconds;

        // Properties
        _isDisposed = false;
    }


    /// <summary>
    /// Disposes this instance. 
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            Dispose(disposing: true);
        }
    }


    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally
    /// releases the managed resources.
    /// </summary>
    /// <param name="disposing">
    /// True to release both managed and unmanaged resources; false to release
    /// only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        // A snapshot is taken so that the exchange below clears only the instance that was seen
        // here.
        var oldSessionCache = _realSessionCache;

        // Thread safe dispose
        if (oldSessionCache != null)
        {
            // Only the thread whose exchange returns the old value disposes it, so the cache is
            // disposed at most once even when Dispose calls race.
            oldSessionCache = Interlocked.CompareExchange(ref _realSessionCache, null, oldSessionCache);
            if (oldSessionCache != null)
            {
                oldSessionCache.Dispose();
            }
        }

        // The flag is set only after the real cache has been released.
        _isDisposed = true;
    }
    #endregion


    #region Production methods
    /// <summary>
    /// Stores the specified session under the specified <paramref name="ticket"/> into the current session cache.
    /// </summary>
    /// <param name="ticket">A key to be added for session caching.</param>
    /// <param name="session">A session to be added for session caching.</param>
    public void Store(byte[] ticket, TlsSessionCache session)
    {
        EnsureNotDisposed();
        // Throws if Initialize has not been called, because _realSessionCache is still null.
        _realSessionCache.StoreSession(ticket, session);
    }


    /// <summary>
    /// Gets the session that belongs to the specified <paramref name="ticket"/> [key].
    /// </summary>
    /// <param name="ticket">A key of the cached session.</param>
    /// <returns>The cached session.</returns>
    public TlsSessionCache Load(byte[] ticket)
    {
        EnsureNotDisposed();
        // Same rule as Store: Initialize must come first.
        return _realSessionCache.GetSession(ticket);
    }


    /// <summary>
    /// Determines whether real TLS session cache is present.
    /// </summary>
    public bool IsCreated
    {
        get
        {
            EnsureNotDisposed();
            return _realSessionCache != null;
        }
    }


    /// <summary>
    /// Gets the current TLS session cache.
    /// </summary>
    public Optional<CachedSession> CachedSession
    {
        get
        {
            EnsureNotDisposed();
            if (_realSessionCache != null)
            {
                return new Optional<CachedSession>(_realSessionCache);
            }

            return Optional<CachedSession>.Zero;
        }
    }


    /// <summary>
    /// Creates the real TLS session cache.
    /// </summary>
    /// <param name="pskSessionTicketService">The clock used by the session ticket provider.</param>
    public void Initialize(ClockSource pskSessionTicketService)
    {
        EnsureNotDisposed();

        if (pskSessionTicketService is null)
        {
            throw new ArgumentNullException(nameof(pskSessionTicketService));
        }

        // This check is a quick path; the CompareExchange below is what decides the winner when
        // callers race.
        if (_realSessionCache != null)
        {
            throw new InvalidOperationException(_alreadySpecifiedMessage);
        }

        // Replacing thread safe
        var newSessionTicketService = new BoundedItemCache(
            new PskSessionTicketService(pskSessionTicketService, new RandomSource(), (uint)_sessionLifeTimeInSeconds),
            _maxCacheItems, _maxCacheItemsTolerance);
        // Only the first caller installs its cache; a later one disposes the cache it just built
        // and throws the same error as the check above.
        if (Interlocked.CompareExchange(ref _realSessionCache, newSessionTicketService, null) == null)
        {
            return;
        }

        newSessionTicketService.Dispose();
        throw new InvalidOperationException(_alreadySpecifiedMessage);
    }


    /// <summary>
    /// Ensures that the instance has not been disposed.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    /// The instance has been disposed.
    /// </exception>
    protected void EnsureNotDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException("Tls13SessionCacheProxy");
        }
    }
    #endregion
}
