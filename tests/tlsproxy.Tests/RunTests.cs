using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[Collection("Program")]
public class RunTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    [Fact]
    public void RunServesThePlainTunnelAndClosesTheConnectionTheComponentKeyCheckRefuses()
    {
        RunProxy(deny: null, out string log, out string audit);

        Assert.Contains("accepted on 127.0.0.1:", log);
        Assert.Contains("Cannot start outbound tunnel due to", log);
        Assert.Contains("No verified licence key", log);
        Assert.Contains("closed.", log);
        // The server's entry and the tunnel's entry have one layout: label, client address, event.
        Assert.Contains(";\"#0 'plain'\";\"127.0.0.1\";\"Accepted\"", audit);
        Assert.Contains(";\"#0 'plain'\";\"127.0.0.1\";\"Closed\"", audit);
    }

    [Fact]
    public void RunClosesAndLogsAConnectionFromADeniedAddress()
    {
        RunProxy(deny: "127.0.0.1", out string log, out string audit);

        Assert.Contains("blocked by IP filtering rules", log);
        Assert.DoesNotContain("Cannot start outbound tunnel", log);
        Assert.Contains("\"Blocked\"", audit);
        Assert.DoesNotContain("\"Accepted\"", audit);
    }

    /// <summary>
    /// Runs "tlsproxy run" through Main with one plain tunnel on a free loopback port, connects a
    /// client, checks the proxy closes it, then ends the run with a line on standard input.
    /// </summary>
    private static void RunProxy(string deny, out string log, out string audit)
    {
        // Both ports come from FreePort, which releases its socket at once, and the test opens no
        // listener on the outbound port.
        int inPort = LoopbackRun.FreePort(), outPort = LoopbackRun.FreePort();
        string config =
            "tunnels:\n" +
            "- name: plain\n" +
            $"  in:\n    protocol: Plain\n    address: 127.0.0.1\n    port: {inPort}\n" +
            $"  out:\n    protocol: Plain\n    address: 127.0.0.1\n    port: {outPort}\n" +
            "ipFilter:\n  allow: []\n" + (deny == null ? "  deny: []\n" : $"  deny:\n  - {deny}\n");

        // These are locals because out parameters cannot be used inside the lambdas. They are
        // copied out after RunAndConnect returns.
        string logText = null, auditText = null;
        LoopbackRun.RunAndConnect(config, inPort, Limit, client =>
        {
            var buf = new byte[16];
            int read;
            // A closed connection reads as 0 bytes, and a connection reset is counted as the same
            // close.
            try { read = client.Receive(buf); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { read = 0; }
            Assert.Equal(0, read);
        }, logs =>
        {
            // The main log is the tlsproxy-*.log file without -audit- in its name, since the audit
            // file also matches that pattern. Single fails the test if either pattern finds more
            // than one file.
            logText = File.ReadAllText(Directory.GetFiles(logs, "tlsproxy-*.log").Single(f => !f.Contains("-audit-")));
            auditText = File.ReadAllText(Directory.GetFiles(logs, "tlsproxy-audit-*.log").Single());
        });
        log = logText;
        audit = auditText;
    }
}
