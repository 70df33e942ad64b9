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
    Other = 3,
    /// <summary>Handshake read.</summary>
    Handshake = 4,
    Client = Handshake,
    Renegotiate = 5,
    Terminated = 6,
}
