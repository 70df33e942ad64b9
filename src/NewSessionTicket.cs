/*
 * Holds the values of one issued ticket: lifetime in seconds, the age-add value, the nonce and the
 * ticket bytes. The constructor sets them once through private setters.
 * PskSessionTicketService.CreateSession fills them, and SessionTicket reads Lifetime, AgeAdd and
 * Ticket.
 */
using System;

internal class NewSessionTicket
{
    private uint _lifetime;
    private uint _ageAdd;
    private ByteSegment<byte> _nonce;
    private ByteSegment<byte> _ticket;

    public NewSessionTicket(uint lifetime, uint ageAdd, ByteSegment<byte> nonce, ByteSegment<byte> ticket)
    {
        // Only the ticket is checked, so an empty nonce is accepted.
        if (ticket.IsEmpty)
            throw new ArgumentException(nameof(ticket));

        Lifetime = lifetime;
        AgeAdd = ageAdd;
        Nonce = nonce;
        Ticket = ticket;
    }

    public uint Lifetime
    {
        get { return _lifetime; }
        private set { _lifetime = value; }
    }

    public uint AgeAdd
    {
        get { return _ageAdd; }
        private set { _ageAdd = value; }
    }

    public ByteSegment<byte> Nonce
    {
        get { return _nonce; }
        private set { _nonce = value; }
    }

    public ByteSegment<byte> Ticket
    {
        get { return _ticket; }
        private set { _ticket = value; }
    }

    public ByteSegment<byte> yvi => Ticket;
}
