using System;

/// <summary>
/// Creates PSK session tickets from NewSessionTicket messages and the PSKs (with their early
/// key schedules) offered from stored tickets.
/// </summary>
internal interface ClockSource : IDisposable
{
	SessionTicket CreateSessionTicket(NewSessionTicket newSessionTicket, TrafficKeyStateBase keySchedule, ResumableSession originalSessionData);

	OneOrMany<PskTicketWithKeySchedule> CreatePskTickets(OneOrMany<SessionTicket> ticketCandidates, ByteSegment<byte> clientHello, RecordCounter recordCounter);
}
