using System;

/// <summary>
/// The server's PSK session tickets: creates them for a finished handshake and finds and removes
/// them by identity.
/// </summary>
internal interface CachedSession : IDisposable
{
	SessionTicket CreateSession(ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule);

	SessionTicket CreateSession(ResumableSession tlsOriginalSessionData, TrafficKeyStateBase keySchedule, KeyPolicy policy);

	Optional<SessionTicket> RemoveSession(ByteSegment<byte> sessionId);

	Optional<SessionTicket> FindSession(ByteSegment<byte> sessionId);
}
