/*
 * Builds the pre-shared-key extension of a client hello and fills in its binders.
 * BuildPskExtension creates one identity and one placeholder binder, sized for the ticket's hash,
 * per session ticket. AddPskBinders then computes a real binder for each ticket over the truncated
 * hello bytes and puts the finished extension into the message. BuildClientHelloWithPsk ties these
 * together: it derives key schedules for the tickets, adds the binders, and pairs the result with
 * those schedules, passing any error through.
 */
using System.Linq;
using Rebex.Net.Tls13.CryptoServices.Extensions;

internal static class ClientHelloBuilder
{
    public static Tls13Result<ClientHelloWithTickets> BuildClientHelloWithPsk(
        ClientHelloMessage2 firstClientHelloMessage,
        ClientHelloMessage clientHelloMessage,
        OneOrMany<SessionTicket> tickets,
        OneOrMany<PskIdentity> identities,
        ClockSource clock,
        BinderEntryService binderService)
    {
        // The key schedules built here serve two purposes: they are used for the binders below,
        // and they are returned with the message.
        OneOrMany<PskTicketWithKeySchedule> ticketsWithEarlySecrets = clock.CreatePskTickets(tickets, ByteSegment<byte>.Empty, clientHelloMessage.RecordCounter);

        var clientHelloMessageResult = AddPskBinders(
            firstClientHelloMessage,
            ticketsWithEarlySecrets,
            identities,
            ByteSegment<byte>.Empty,
            binderService);

        if (clientHelloMessageResult.HasValue)
        {
            return new ClientHelloWithTickets(clientHelloMessageResult.Value, ticketsWithEarlySecrets);
        }

        // Only the error is forwarded, so the key schedules derived above are dropped on failure.
        return clientHelloMessageResult.Error;
    }

    public static Tls13Result<ClientHelloMessage2> AddPskBinders(
        ClientHelloMessage2 firstClientHelloMessage,
        OneOrMany<PskTicketWithKeySchedule> ticketsWithEarlySecrets,
        OneOrMany<PskIdentity> identities,
        ByteSegment<byte> keyingMaterial,
        BinderEntryService binderService)
    {
        // Binders cover the keying material followed by the hello truncated before its binders.
        // When the keying material is empty, as when called from BuildClientHelloWithPsk, only the
        // truncated hello is used.
        ByteSegment<byte> truncatedClientHello = ArrayFactory.Concat(keyingMaterial, firstClientHelloMessage.TruncatedBinders);

        // Binders keep the order of the tickets, so binder n belongs to ticket n, and the
        // identities passed in must follow the same order.
        OneOrMany<OpaqueValue> binders = ticketsWithEarlySecrets.IsSingle
            ? binderService.CreatePskBinderEntry(
                ticketsWithEarlySecrets.SingleItem.KeySchedule.KeyScheduleSecrets.HandshakeSecret,
                truncatedClientHello,
                ticketsWithEarlySecrets.SingleItem.RequiredHashAlgorithmId)
            : ticketsWithEarlySecrets.Items.Select(nth =>
                binderService.CreatePskBinderEntry(nth.KeySchedule.KeyScheduleSecrets.HandshakeSecret, truncatedClientHello, nth.RequiredHashAlgorithmId)).ToArray();

        var extension = new PreSharedKeyExtension(new PreSharedKey2(identities, binders), HandshakeType2.ClientHello);

        return firstClientHelloMessage.WithPreSharedKeyExtension(extension);
    }

    public static PreSharedKeyExtension BuildPskExtension(OneOrMany<SessionTicket> tickets)
    {
        OneOrMany<PskIdentity> identities;
        OneOrMany<OpaqueValue> binders;

        if (tickets.IsSingle)
        {
            SessionTicket ticket = tickets.SingleItem;
            identities = new PskIdentity(ticket.Ticket.Ticket, ticket.ObfuscatedAge);
            // The placeholder has the ticket's hash size, so the extension already has its final
            // layout before AddPskBinders replaces it.
            binders = new OpaqueValue(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(ticket.SessionData.HashingAlgorithmId));
        }
        else
        {
            identities = tickets.Items.Select(t => new PskIdentity(t.Ticket.Ticket, t.ObfuscatedAge)).ToArray();
            binders = tickets.Items.Select(t =>
                new OpaqueValue(HashingAlgorithmIdExtensions.GetHashSizePlaceholder(t.SessionData.HashingAlgorithmId))).ToArray();
        }

        return new PreSharedKeyExtension(new PreSharedKey2(identities, binders), HandshakeType2.ClientHello, true);
    }
}
