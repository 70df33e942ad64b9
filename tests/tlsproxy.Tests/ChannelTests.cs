/*
 * Checks SocketChannel over a real loopback TCP pair: bytes go both ways, and once one end is
 * disposed the other reads end of stream while the disposed end refuses writes. Every await is
 * bounded by Limit, so a hang fails the test instead of stalling the run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class ChannelTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task SocketChannelCarriesBytesBothWaysAndReadsEndOfStreamWhenThePeerCloses()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Port 0 lets the system pick a free port, which is read back through LocalEndPoint.
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        Task<Socket> accepting = listener.AcceptAsync();
        await clientSocket.ConnectAsync(listener.LocalEndPoint).WaitAsync(Limit);
        Socket serverSocket = await accepting.WaitAsync(Limit);

        IChannel a = new SocketChannel(clientSocket);
        IChannel b = new SocketChannel(serverSocket);
        try
        {
            Assert.Equal("ping", await SendAsync(a, b, "ping"));
            Assert.Equal("pong", await SendAsync(b, a, "pong"));

            // The peer closes: the shut-down, closed channel refuses further use and this side
            // reads the end of the stream.
            await b.DisposeAsync();
            Assert.Equal(0, await a.ReadAsync(new ArraySegment<byte>(new byte[16])).WaitAsync(Limit));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => b.WriteAsync(new ArraySegment<byte>(new byte[1])));
        }
        finally
        {
            await a.DisposeAsync();
            await b.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes every byte in one call, then reads until that many have arrived, since TCP may split
    /// them over several reads; a read of 0 means the peer closed.
    /// </summary>
    private static async Task<string> SendAsync(IChannel from, IChannel to, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        Assert.Equal(bytes.Length, await from.WriteAsync(new ArraySegment<byte>(bytes)).WaitAsync(Limit));

        var buf = new byte[64];
        int count = 0;
        while (count < bytes.Length)
        {
            int n = await to.ReadAsync(new ArraySegment<byte>(buf, count, buf.Length - count)).WaitAsync(Limit);
            Assert.True(n > 0, "the connection ended early");
            count += n;
        }
        return Encoding.ASCII.GetString(buf, 0, count);
    }
}
