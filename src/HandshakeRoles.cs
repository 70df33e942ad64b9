/// <summary>
/// Kind of a data request (TlsHelpers.GetDirectionName names them).
/// </summary>
internal enum HandshakeRoles
{
    /// <summary>Invalid or finished request.</summary>
    Completed = 0,
    /// <summary>Receive request.</summary>
    ReadLimitReached = 1,
    /// <summary>Send request.</summary>
    Default2 = 2,
    WriteLimitReached = Default2,
    /// <summary>Handshake request (HandshakeDataRequest): its states go to the handshake controller, and
    /// with none it ends at once.</summary>
    Other = 3,
    Handshake = Other,
    Client = Handshake,
    Terminated = Other,
    /// <summary>A receive request also carries the states of the records it read.</summary>
    Renegotiate = ReadLimitReached,
}
