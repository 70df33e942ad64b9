/// <summary>
/// Makes the sockets that a connection uses (TlsSocket.SocketFactory).
/// </summary>
public interface ContextBase
{
    ITransport2 CreateSocket();
}
