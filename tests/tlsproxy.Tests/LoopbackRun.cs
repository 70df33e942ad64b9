using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// What the tests that run the proxy on loopback share: a free port, a client that connects once the
/// listener is up, a connected socket pair, a certificate chain for localhost, and standard input that gives its first line only when released.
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

    /// <summary>
    /// Runs "tlsproxy run" through Main with the given config (plus logging to a temp dir), hands a
    /// client connected to the port to the check, ends the run with a line on standard input, then
    /// hands the log folder to readLogs.
    /// </summary>
    public static void RunAndConnect(string config, int port, TimeSpan limit, Action<Socket> check, Action<string> readLogs = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "tlsproxy-run-" + Guid.NewGuid().ToString("N"));
        string logs = Path.Combine(dir, "logs");
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        File.WriteAllText(Path.Combine(dir, "config", "config.yaml"), config +
            $"logging:\n  global:\n    location: {logs}\n  access:\n    location: {logs}\n");

        string oldBase = AppPaths.BaseDirectory;
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        Serilog.ILogger oldAccess = AccessLogger.DefaultLogger;
        var input = new LineOnRelease();
        try
        {
            AppPaths.BaseDirectory = dir;
            Console.SetIn(input);
            Console.SetOut(new StringWriter());
            MethodInfo main = typeof(CliEntryPoint).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Task<object> run = Task.Run(() => main.Invoke(null, new object[] { new[] { "run" } }));

            using (Socket client = ConnectWhenListening(port, run, limit))
            {
                client.ReceiveTimeout = (int)limit.TotalMilliseconds;
                check(client);
            }

            input.Release();
            Assert.True(run.Wait(limit), "the run did not end on a line of input");
            Assert.Equal(0, run.Result);
            readLogs?.Invoke(logs);
        }
        finally
        {
            input.Release();
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
            AccessLogger.DefaultLogger = oldAccess;
            Serilog.Log.Logger = Serilog.Core.Logger.None;
            AppPaths.BaseDirectory = oldBase;
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A self-signed NIST P-256 certificate for CN=localhost, valid from yesterday to tomorrow, as a chain a server serves.</summary>
    public static CertificateChain LocalhostChain(int alternativeNames = 0)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        for (int i = 0; i < alternativeNames; i++)
            names.AddDnsName("host" + i + ".localhost");
        if (alternativeNames > 0)
            request.CertificateExtensions.Add(names.Build());
        return CertificateChain.BuildFrom(new CertificateInfo(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1))));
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
