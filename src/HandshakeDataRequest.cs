/*
 * A client-role data request that also serves as a handshake state and a handshake message.
 * Accepting it on a channel sends the request itself. As a state it reports a handshake record
 * type, no session and an empty last payload. It keeps a list of next states, which callers fill
 * through Records.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal class HandshakeDataRequest : DataRequest, IHandshakeState, HandshakeMessage4
{
    private readonly List<NextState> records;

    public HandshakeDataRequest(
        ByteSegment<byte> buffer,
        int count,
        long timeout,
        CancellationTokenSource cancellationSource)
        : base(HandshakeRoles.Client, buffer, count, timeout, cancellationSource)
        => records = new List<NextState>();

    public HandshakeDataRequest(
        ByteSegment<byte> buffer,
        CompletionSource<int> completion,
        int offset,
        int timeout,
        CancellationToken cancellationToken,
        CancellationTokenSource cancellationSource)
        : base(HandshakeRoles.Client, buffer, completion, offset, timeout, cancellationToken, cancellationSource, -1)
        => records = new List<NextState>();

    Task HandshakeMessage4.Accept(IChannel2 channel) => channel.SendAsync(this);

    DataRequest IHandshakeState.Request => this;

    ContentType IHandshakeState.LastRecordType => ContentType.Handshake;

    /// <summary>
    /// Callers that read Session here always get null and must handle it.
    /// </summary>
    HandshakeSession IHandshakeState.Session => null;

    private bool IsEncrypted => false;

    ByteSegment<byte> IHandshakeState.LastPayload => ByteSegment<byte>.Empty;

    public List<NextState> Records => records;
}
