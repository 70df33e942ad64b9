using System.Collections.Generic;

/// <summary>
/// A received handshake or record session, as the channel and the handshake controller read it
/// (HandshakeSession, HandshakeDataRequest).
/// </summary>
internal interface IHandshakeState
{
    DataRequest Request { get; }

    HandshakeSession Session { get; }

    ContentType LastRecordType { get; }

    ByteSegment<byte> LastPayload { get; }

    bool IsCompleted { get; }

    List<NextState> Records { get; }
}
