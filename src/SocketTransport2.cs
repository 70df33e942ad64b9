using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// A plain TCP socket as an ITransport2. Built without a socket, it makes one on Connect (or
/// CreateSocket) for the address family of the endpoint. TlsSocket reaches the system socket
/// through IEntryProvider and runs its channel straight on it.
/// </summary>
internal class SocketTransport2 : ITransport2, IEntryProvider, IDisposable
{
    private Socket _socket;
    private int _timeout = -1;

    public SocketTransport2()
    {
    }

    public SocketTransport2(Socket socket)
    {
        if (socket == null)
            throw new ArgumentNullException(nameof(socket));

        _socket = socket;
    }

    /// <summary>
    /// The system socket, or null while none was made.
    /// </summary>
    public Socket Socket => _socket;

    public Socket GetSocket() => _socket;

    public void CreateSocket(AddressFamily addressFamily)
    {
        if (_socket != null)
            throw new InvalidOperationException(SocketMessages.AlreadyConnectedMessage);

        var socket = addressFamily == AddressFamily.Unspecified
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
        _socket = socket;
        ApplyTimeout(socket);
    }

    public int Timeout
    {
        get => _timeout;
        set
        {
            _timeout = value;
            if (_socket != null)
                ApplyTimeout(_socket);
        }
    }

    public bool IsConnected => _socket != null && _socket.Connected;

    public EndPoint LocalEndPoint => _socket?.LocalEndPoint;

    public EndPoint RemoteEndPoint => _socket?.RemoteEndPoint;

    public void Connect(EndPoint remoteEP)
    {
        if (remoteEP == null)
            throw new ArgumentNullException(nameof(remoteEP));

        if (_socket == null)
            CreateSocket(remoteEP.AddressFamily);

        _socket.Connect(remoteEP);
    }

    public void Connect(string serverName, int serverPort) => Connect(new DnsEndPoint(serverName, serverPort));

    public bool Poll(int microSeconds, SelectMode2 mode) => RequireSocket().Poll(microSeconds, mode.GetSelectMode());

    public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags) => RequireSocket().Receive(buffer, offset, size, socketFlags);

    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags) => RequireSocket().Send(buffer, offset, size, socketFlags);

    public void Shutdown(SocketShutdown how) => RequireSocket().Shutdown(how);

    public void Close()
    {
        Socket socket = _socket;
        if (socket != null)
            socket.Close();
    }

    public void Dispose() => Close();

    Optional<ITransport2> IEntryProvider.Transport => Optional<ITransport2>.None;

    Optional<Socket> IEntryProvider.Socket => _socket != null ? OptionalFactory.Some(_socket) : Optional<Socket>.None;

    private Socket RequireSocket()
    {
        Socket socket = _socket;
        if (socket == null)
            throw new InvalidOperationException(SocketMessages.SocketNotConnectedMessage);
        return socket;
    }

    /// <summary>
    /// -1 (no limit) is the same as 0 for the system socket.
    /// </summary>
    private void ApplyTimeout(Socket socket)
    {
        int value = _timeout < 0 ? 0 : _timeout;
        socket.ReceiveTimeout = value;
        socket.SendTimeout = value;
    }
}
