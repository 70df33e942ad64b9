using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// What the tests that run the proxy on loopback share: a free port, a client that connects once the
/// listener is up, a connected socket pair, and standard input that gives its first line only when released.
/// </summary>
internal static class LoopbackRun
{
    public static Socket ConnectWhenListening(int port, Task run, TimeSpan limit)
    {
        DateTime until = DateTime.UtcNow + limit;
        while (true)
        {
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                client.Connect(new IPEndPoint(IPAddress.Loopback, port));
                return client;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !run.IsCompleted)
            {
                client.Dispose();
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Two connected sockets on loopback.
    /// </summary>
    public static (Socket Client, Socket Server) ConnectedPair()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(listener.LocalEndPoint);
        return (client, listener.Accept());
    }

    public static int FreePort()
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint).Port;
    }
}

/// <summary>
/// Standard input whose first line arrives only when the test releases it.
/// </summary>
internal sealed class LineOnRelease : TextReader
{
    private readonly ManualResetEventSlim released = new ManualResetEventSlim();

    public void Release() => released.Set();

    public override string ReadLine()
    {
        released.Wait();
        return "";
    }
}
