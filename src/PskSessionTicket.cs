/*
 * Holds the state of one pre-shared-key session ticket: the selected identity index, ticket age,
 * optional resumption key and cipher, label, raw ticket bytes and a context ticket. A private
 * AccessGate lets callers claim and give back the ticket through TryAcquire and TryRelease, and
 * IsLocked reports that gate's state.
 */
using System;
using Rebex.Net;

internal class PskSessionTicket : TlsConnectionInfo
{
    public const string PskDisabledMessage = "PskSessionTickets are disabled.";

    private readonly AccessGate _gate;

    public PskSessionTicket()
    {
        _gate = new AccessGate();
        ResumptionKey = Optional<StorePair>.None;
        Cipher = Optional<TlsCipher>.None;
        IdentityLabel = string.Empty;
        // -1 is not a valid list index, so it marks that no identity has been selected yet.
        SelectedIdentityIndex = -1;
        TicketAge = null;
    }

    public int SelectedIdentityIndex { get; set; }

    public int? TicketAge { get; set; }

    public Optional<StorePair> ResumptionKey { get; set; }

    public Optional<TlsCipher> Cipher { get; set; }

    /// <summary>
    /// Both the getter and the setter throw InvalidOperationException with PskDisabledMessage, so
    /// no code can read or replace the identity list.
    /// </summary>
    public SynchronizedList<SessionTicket> Identities
    {
        get => throw new InvalidOperationException(PskDisabledMessage);
        set => throw new InvalidOperationException(PskDisabledMessage);
    }

    public SessionTicket Context { get; set; }

    public bool IsLocked => _gate.IsAcquired;

    public string IdentityLabel { get; set; }

    public ByteSegment<byte> Ticket { get; set; }

    public bool TryAcquire() => _gate.TryAcquire();

    public bool TryRelease() => _gate.TryRelease();
}
