using System;

/// <summary>
/// Creates the server's PSK session tickets for a finished handshake.
/// </summary>
internal interface CachedSession : IDisposable
{
	SessionTicket CreateSession(ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule);

	SessionTicket CreateSession(ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule, KeyPolicy policy);
}
