/*
 * Adapts an ITransport2 to IConnectionStream by passing each call straight to the wrapped
 * transport, with socket flags fixed to None and polling fixed to SelectMode2.Default2.
 */
using System.Net.Sockets;

internal class SocketTransport : IConnectionStream
{
    private readonly ITransport2 transport;

    public SocketTransport(ITransport2 transport) => this.transport = transport;

    public int Timeout
    {
        get => transport.Timeout;
        set => transport.Timeout = value;
    }

    public void Close() => transport.Close();

    public bool Poll(int timeout) => transport.Poll(timeout, SelectMode2.Default2);

    public int Receive(byte[] buffer, int offset, int count) => transport.Receive(buffer, offset, count, SocketFlags.None);

    public int Send(byte[] buffer, int offset, int count) => transport.Send(buffer, offset, count, SocketFlags.None);

    /// <summary>
    /// Returns the wrapped transport itself, giving callers its members that this stream does not
    /// pass through.
    /// </summary>
    public ITransport2 GetConnection() => transport;
}
