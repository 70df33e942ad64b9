using System.Net;
using System.Net.Sockets;

/// <summary>
/// A blocking, socket-like transport (a plain socket, a TLS socket or an adapter over a channel).
/// </summary>
public interface ITransport2
{
    /// <summary>
    /// Send and receive time limit in milliseconds; -1 means no limit.
    /// </summary>
    int Timeout { get; set; }

    bool IsConnected { get; }

    EndPoint LocalEndPoint { get; }

    EndPoint RemoteEndPoint { get; }

    void Connect(EndPoint remoteEP);

    void Connect(string serverName, int serverPort);

    /// <summary>
    /// The wait is in microseconds, as with Socket.Poll.
    /// </summary>
    bool Poll(int microSeconds, SelectMode2 mode);

    int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);

    int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);

    void Shutdown(SocketShutdown how);

    void Close();
}
