using System.Collections.Generic;

/// <summary>
/// A received handshake or record session, as the channel and the handshake controller read it.
/// </summary>
internal interface IHandshakeState
{
    DataRequest Request { get; }

    HandshakeSession Session { get; }

    ContentType PayloadType { get; }

    ByteSegment<byte> Payload { get; }

    bool IsEncrypted { get; }

    bool IsCompleted { get; }

    List<NextState> Records { get; }
}
