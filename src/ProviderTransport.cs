using System;
using System.Text;
using System.Threading.Tasks;
using Rebex.TlsProxy.Core;

/// <summary>
/// The outbound side of the service memory endpoint (Protocol.Provider): instead of a server it
/// answers with a report of the process memory and of the proxy's tunnels, then ends.
/// </summary>
internal sealed class ProviderTransport : ITransport
{
    private readonly ITunnelProvider provider;
    private readonly ArraySegment<byte> buffer;
    private byte[] report;
    private int reportSent;
    private volatile bool closed;

    public ProviderTransport(ITunnelProvider provider, int bufferSize)
    {
        this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        buffer = new ArraySegment<byte>(new byte[bufferSize]);
    }

    public ArraySegment<byte> Buffer => buffer;

    public bool IsDisconnected => false;

    public bool IsClosing => closed;

    /// <summary>
    /// Puts the next part of the report into Buffer; 0 once all of it was read.
    /// </summary>
    public Task<int> ReadAsync()
    {
        if (report == null)
            report = TextEncodings.Ascii.GetBytes(BuildReport());

        int count = Math.Min(buffer.Count, report.Length - reportSent);
        Array.Copy(report, reportSent, buffer.Array, buffer.Offset, count);
        reportSent += count;
        return Task.FromResult(count);
    }

    /// <summary>
    /// What the client sends is not read; every connection gets the same report.
    /// </summary>
    public Task WriteAsync(ArraySegment<byte> data)
    {
        return Task.CompletedTask;
    }

    public async Task WaitWithTimeout(Task forwardingTask, TimeSpan timeout)
    {
        if (closed)
            return;
        closed = true;

        if (forwardingTask == null)
            return;

        try
        {
            await forwardingTask.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
    }

    private string BuildReport()
    {
        var tunnels = provider.GetTunnels();
        var sb = new StringBuilder();
        sb.AppendFormat("Managed memory: {0} bytes\r\n", GC.GetTotalMemory(false));
        sb.AppendFormat("Working set: {0} bytes\r\n", Environment.WorkingSet);
        sb.AppendFormat("Tunnels: {0}\r\n", tunnels.Count);
        foreach (Tunnel tunnel in tunnels)
        {
            sb.AppendFormat("{0} {1} {2} ms{3}\r\n", tunnel.Id, tunnel.RemoteEndPoint, tunnel.Elapsed, tunnel.IsStopped ? " closing" : "");
        }
        return sb.ToString();
    }
}
