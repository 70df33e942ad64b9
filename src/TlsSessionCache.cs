/*
 * Keeps resumable TLS session entries in a static Hashtable keyed by an identity string, each with
 * timestamps that decide when it expires. AddSession stores entries under CacheLock, and
 * FindSession returns an entry only if it has a secret and has not expired, marking it used so
 * that it switches to the inactivity timeout. EvictExpired removes expired entries, but runs at
 * most once per PeriodicCacheCheckTimeout and only when the cache holds at least
 * PeriodicCacheCheckLimit entries. Entries built from a session ticket take their identity from
 * the ticket and are refused by AddSession.
 */
using System;
using System.Collections;

/// <summary>
/// A resumable TLS session, kept in a process-wide session cache.
/// </summary>
/// <threadsafety static="true" instance="false" />
public class TlsSessionCache
{
	#region Constants

	private const long DefaultCacheTimeout = 24 * 60 * 60 * 1000; // 1  day
	private const long RecentlyUsedCacheTimeout = 30 * 60 * 1000; // 30 minutes
	private const long UnusedCacheTimeout = 5 * 60 * 1000;        // 5 minutes
	private const long PeriodicCacheCheckTimeout = 60 * 1000;     // 1 minute
	private const int PeriodicCacheCheckLimit = 100;

	#endregion

	#region Private fields

	private static Hashtable s_sessionCache = new Hashtable();
	private static long s_lastCleanupAt = ArgumentValidator.TickCount;

	[SensitiveData]
	private readonly Optional<SessionTicket> _pskSessionTicket;
	private readonly string _sessionId;

	private long _lastUsedAt;
	private readonly long _creationTime;
	private readonly byte[]? _sessionIdBytes;
	private readonly byte[]? _secret;
	private readonly CertificateChain? _keyParamsPrimary;
	private readonly CertificateChain? _keyParamsSecondary;
	private readonly bool _allowEarlyData;
	private bool _wasUsed;
	#endregion

	#region Public APIs

	internal string Identity => _sessionId;

	/// <summary>
	/// Returns a <see cref="string" /> that represents this instance.
	/// </summary>
	/// <returns>
	/// A <see cref="string" /> that represents this instance.
	/// </returns>
	public override string ToString() => _sessionId;

	#endregion

	#region Cache

	// Marks the session as used, so that from now on it expires
	// after a period of inactivity.
	internal void MarkUsed()
	{
		_wasUsed = true;
		_lastUsedAt = ArgumentValidator.TickCount;
	}

	internal static object CacheLock => s_sessionCache.SyncRoot;

	// Adds an entry into the session ID cache.
	internal static void AddSession(string sessionId, TlsSessionCache session)
	{
		lock (CacheLock)
		{
			// A null session adds a secretless placeholder only if the key is absent; FindSession
			// never returns such a placeholder, and a later real session may replace it.
			if (session is null)
			{
				if (!s_sessionCache.ContainsKey(sessionId))
					s_sessionCache.Add(sessionId, new TlsSessionCache(sessionId, null, null, null, null, false));
				return;
			}

			if (session.HasTicket)
				throw new InvalidOperationException("Wrong TLS session usage.");
			// An existing entry may be overwritten only while it is a secretless placeholder; an
			// entry that already has a secret causes an exception.
			var existingSession = s_sessionCache[sessionId] as TlsSessionCache;
			if (existingSession is not null && !existingSession.HasNoSecret)
				throw new ArgumentException("This session was already added into session cache.");
			s_sessionCache[sessionId] = session;
		}
	}

	// Tries to retrieve an entry from the session ID cache.
	internal static TlsSessionCache? FindSession(string sessionId)
	{
		TlsSessionCache? session;

		// Only the table lookup is locked; the expiry check and MarkUsed run after the lock is
		// released.
		lock (CacheLock)
			session = s_sessionCache[sessionId] as TlsSessionCache;

		if (session is null)
			return null;

		if (session.HasNoSecret || IsExpired(session, ArgumentValidator.TickCount))
			return null;

		session.MarkUsed();
		return session;
	}

	internal static string? EncodeIdentity(byte[] sessionId)
	{
		if (sessionId is not {Length: > 0})
			return null;

		// Produces unpadded Base64; for example, a 1-byte ID encodes to four characters ending in
		// "==", which are trimmed to two.
		return Convert.ToBase64String(sessionId, 0, sessionId.Length).TrimEnd('=');
	}

	// Periodic cleanups
	internal static void EvictExpired()
	{
		lock (CacheLock)
		{
			long currentTime = ArgumentValidator.TickCount;

			// Check cleanup isn't done more frequently than min value
			if (currentTime - s_lastCleanupAt < PeriodicCacheCheckTimeout)
				return;
			// Check there're enough items in cache to start cleaning
			if (s_sessionCache.Count < PeriodicCacheCheckLimit)
				return;
			// Expired keys are collected first and removed afterwards, because removing from the
			// Hashtable while enumerating its Values would invalidate the enumeration.
			var flushList = CollectionFactory.CreateSet<string>(8);
			foreach (TlsSessionCache session in s_sessionCache.Values)
			{
				if (IsExpired(session, currentTime))
					flushList.Add(session.Identity);
			}
			var enumerator = flushList.GetEnumerator2();
			while (enumerator.MoveNext())
			{
				s_sessionCache.Remove(enumerator.Current);
			}
			// The timestamp advances only when a sweep actually runs, so early returns do not
			// postpone the next sweep.
			s_lastCleanupAt = currentTime;

			flushList.TryRelease();
		}
	}

	/// <summary>
	/// A used entry expires 30 minutes after its last use, and an unused one 5 minutes after
	/// creation; for example, an entry last used 31 minutes ago is expired. Any entry older than
	/// one day expires regardless of use.
	/// </summary>
	private static bool IsExpired(TlsSessionCache entry, long currentTime)
	{
		if (entry._wasUsed)
		{
			if (currentTime - entry._lastUsedAt > RecentlyUsedCacheTimeout)
				return true;
		}
		else if (currentTime - entry._creationTime > UnusedCacheTimeout)
			return true;
		if (currentTime - entry._creationTime > DefaultCacheTimeout)
			return true;
		return false;
	}

	#endregion

	internal byte[]? IdentityBytes => _sessionIdBytes;

	internal byte[]? Secret => _secret;

	internal CertificateChain? KeyParamsPrimary => _keyParamsPrimary;

	internal CertificateChain? KeyParamsSecondary => _keyParamsSecondary;

	internal bool AllowEarlyData => _allowEarlyData;

	internal Optional<SessionTicket> Ticket => _pskSessionTicket;

	internal bool HasTicket => Ticket.IsPresent;

	internal bool HasNoSecret => Secret is null;

	/// <summary>
	/// Derives the cache key from the raw ID bytes via EncodeIdentity, which returns null for null
	/// or empty bytes.
	/// </summary>
	internal TlsSessionCache(byte[] sessionIdBytes, byte[] secret, CertificateChain keyParamsSecondary, CertificateChain keyParamsPrimary, bool allowEarlyData) 
	: this(EncodeIdentity(sessionIdBytes)!, sessionIdBytes, secret, keyParamsSecondary, keyParamsPrimary, allowEarlyData)
	{
	}

	private TlsSessionCache(string sessionId, byte[]? sessionIdBytes, byte[]? secret, CertificateChain? keyParamsSecondary, CertificateChain? keyParamsPrimary, bool allowEarlyData)
	{
		_sessionId = sessionId;
		// Both timestamps start equal, so a new entry is timed from its creation until MarkUsed is
		// called.
		_creationTime = _lastUsedAt = ArgumentValidator.TickCount;
		_sessionIdBytes = sessionIdBytes;
		_secret = secret;
		_keyParamsSecondary = keyParamsSecondary;
		_keyParamsPrimary = keyParamsPrimary;
		_allowEarlyData = allowEarlyData;
		_pskSessionTicket = Optional<SessionTicket>.Empty;
	}

	internal TlsSessionCache(SessionTicket pskSessionTicket)
	{
		if (pskSessionTicket is null)
			throw new ArgumentNullException(nameof(pskSessionTicket));
		_sessionId = pskSessionTicket.Id;
		_pskSessionTicket = new (pskSessionTicket);
	}
}
