using System;
using System.Threading.Tasks;

/// <summary>
/// Reads a TLS socket as a stream reader (SegmentExtensions.AsWrapped).
/// </summary>
internal sealed class Wrapper : IStreamReader
{
    private readonly TlsSocket socket;

    public Wrapper(TlsSocket socket)
    {
        this.socket = socket ?? throw new ArgumentNullException(nameof(socket));
    }

    public Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        return socket.ReadAsync(buffer);
    }
}
