/*
 * Carries the client's handshake settings as a pseudo message with a zero-length body, which
 * Accept hands to the Certificate2 visitor. It keeps the settings and the cipher-suite IDs taken
 * from them. It also keeps a mutable collection of ephemeral session tickets that callers add to,
 * look up by NamedGroup2 and clear. Managed disposal empties that collection.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Pseudo zpráva v roli klienta zahajující handshake.
/// </summary>
internal class ClientStartHandshakeMessage : HandshakeMessage3
{
    [SensitiveData]
    private ByteSegment<ushort> _allowedCipherSuitesIds;

    /// <summary>
    /// The settings object is readonly and never replaced after construction.
    /// </summary>
    private readonly ClientHelloMessage _handshakeSettings;

    private EphemeralKeyCollection _sessionTickets;

    /// <summary>
    /// Vytvoří novou instanci <see cref="ClientStartHandshakeMessage"/>
    /// </summary>
    /// <param name="handshakeSettings">Nastavení handshake.</param>
    public ClientStartHandshakeMessage(ClientHelloMessage handshakeSettings)
    {
        if (handshakeSettings == null)
            throw new ArgumentNullException(nameof(handshakeSettings));

        _handshakeSettings = handshakeSettings;
        // The field must be assigned on the previous line first, because the HandshakeSettings
        // property read here returns that field.
        _allowedCipherSuitesIds = HandshakeSettings.RawCipherSuites;
        // Each instance starts with its own empty ticket collection.
        _sessionTickets = new EphemeralKeyCollection();
    }

    /// <summary>
    /// Obsahuje nastavení handshake.
    /// </summary>
    public ClientHelloMessage HandshakeSettings
    {
        get
        {
            EnsureNotDisposed();
            return _handshakeSettings;
        }
    }

    public ByteSegment<ushort> AllowedCipherSuitesIds
    {
        get
        {
            EnsureNotDisposed();
            return _allowedCipherSuitesIds;
        }
    }

    /// <inheritdoc />
    public override bool IsPseudoMessage
    {
        get
        {
            EnsureNotDisposed();
            return true;
        }
    }

    public IEnumerable<EphemeralKey> SessionTickets
    {
        get
        {
            EnsureNotDisposed();
            return _sessionTickets.Keys;
        }
    }

    public void AddSessionTicket(EphemeralKey ticket)
    {
        EnsureNotDisposed();
        _sessionTickets.Add(ticket);
    }

    /// <summary>
    /// Looks up a ticket by group. The result when no ticket matches is whatever
    /// EphemeralKeyCollection.Find returns.
    /// </summary>
    public EphemeralKey FindSessionTicket(NamedGroup2 group)
    {
        EnsureNotDisposed();
        return _sessionTickets.Find(group);
    }

    public bool ContainsSessionTicket(NamedGroup2 group)
    {
        EnsureNotDisposed();
        return _sessionTickets.Contains(group);
    }

    public void ClearSessionTickets()
    {
        EnsureNotDisposed();
        _sessionTickets.Clear();
    }

    /// <inheritdoc />
    public override string GetName()
    {
        EnsureNotDisposed();
        return "ClientStartHandshake";
    }

    /// <inheritdoc />
    protected override Tls13Result<NextState> Accept(Certificate2 visitor) => visitor.ProcessMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override HandshakeType2 GetMessageType() => HandshakeType2.ClientStartHandshake;

    protected override void Dispose(bool disposing)
    {
        // Only managed disposal clears the tickets; the non-disposing path does nothing here.
        if (disposing)
            ClearSessionTickets();
    }
}
