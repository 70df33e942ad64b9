using System.Net.Sockets;

/// <summary>
/// The plain TCP socket that the public TlsSocket constructors wrap. It behaves as SocketTransport2;
/// callers tell it apart by its type.
/// </summary>
internal sealed class PlainSocket : SocketTransport2
{
    public PlainSocket()
    {
    }

    public PlainSocket(Socket socket) : base(socket)
    {
    }
}
