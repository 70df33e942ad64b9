/*
 * Pairs a client hello that carries PSK binders with the per-ticket key schedules used to compute
 * them, so later handshake steps can reach the matching secrets.
 */
using System;

internal class ClientHelloWithTickets
{
    [SensitiveData]
    private OneOrMany<PskTicketWithKeySchedule> ticketsWithEarlySecrets;

    public ClientHelloWithTickets(
        ClientHelloMessage2 newClientHelloMessage,
        OneOrMany<PskTicketWithKeySchedule> ticketsWithEarlySecrets)
    {
        if (newClientHelloMessage == null)
        {
            throw new ArgumentNullException(nameof(newClientHelloMessage));
        }

        // An empty ticket collection is rejected with ArgumentNullException, the same way as a
        // null message.
        if (ticketsWithEarlySecrets.IsEmpty)
        {
            throw new ArgumentNullException(nameof(ticketsWithEarlySecrets));
        }

        ClientHello = newClientHelloMessage;
        this.ticketsWithEarlySecrets = ticketsWithEarlySecrets;
    }

    public ClientHelloMessage2 ClientHello { get; private set; }

    public OneOrMany<PskTicketWithKeySchedule> TicketsWithEarlySecrets => ticketsWithEarlySecrets;
}
