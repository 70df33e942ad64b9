using System;
using System.Collections.Concurrent;

/// <summary>
/// Store of the server's PSK session tickets, also keeping TLS sessions by their id.
/// </summary>
internal interface ISessionCache : CachedSession, ClockSource
{
	ConcurrentDictionary<Guid, SessionTicket> Sessions { get; }

	void StoreSession(byte[] sessionID, TlsSessionCache session);

	TlsSessionCache GetSession(byte[] sessionID);
}
