/*
 * Wraps a TLS socket as a named tunnel endpoint. Reads go into one fixed buffer allocated at
 * construction, and writes loop until the socket has taken the whole segment. Shutdown cancels the
 * shared token, flushes, waits a bounded time for a forwarding task and then closes the socket.
 * The cancellation source doubles as the closing flag, so WaitWithTimeout's cancel is what makes
 * IsClosing true.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

abstract class TunnelChannel : ITunnelStatus, ITransport, ITunnelSession
{
	readonly CancellationTokenSource cancellation;
	readonly string tunnelName;
	readonly TlsSocket socket;
	AuditLog state;
	/// <summary>
	/// A single buffer that every ReadAsync reuses, so each read overwrites the previous contents.
	/// </summary>
	readonly ArraySegment<byte> buffer;

	protected TlsSocket Context => socket;

	public TunnelLogger Log { get => (TunnelLogger)Context.TraceSettings; set => Context.TraceSettings = value; }
	public AuditLog State { get => state; set => state = value; }
	public ArraySegment<byte> Buffer => buffer;
	public EndPoint LocalEndPoint => Context.LocalEndPoint;
	public EndPoint RemoteEndPoint => Context.RemoteEndPoint;
	public Rebex.Net.TlsCipher? Cipher => Context.Cipher;
	public CertificateChain Options => Context.BytesReceived;
	public bool IsDisconnected => !Context.IsConnected;
	public bool IsClosing => cancellation.IsCancellationRequested;
	public CancellationToken CancellationToken => cancellation.Token;

	public virtual Task<int> ReadAsync()
	{
		// Returns the number of bytes read into Buffer, and callers must consume them before the
		// next read.
		return Context.ReadAsync(Buffer);
	}

	public virtual async Task WriteAsync(ArraySegment<byte> data)
	{
		while (data.Count > 0)
		{
			int rxlen = await Context.WriteAsync(data).ConfigureAwait(false);

			// A non-positive count ends the loop. For example, writing 100 bytes that returns 40
			// slices off the first 40 and writes the remaining 60 again.
			if (rxlen <= 0 || rxlen >= data.Count)
				break;

			data = data.Slice(rxlen);
		}
	}

	/// <summary>
	/// Runs only once: IsClosing reports a requested cancellation, so a repeat call returns at once.
	/// Cancel comes before flush so forwarding stops queuing data, and a failing flush is only
	/// logged so shutdown still goes on.
	/// </summary>
	public virtual async Task WaitWithTimeout(Task? forwardingTask, TimeSpan timeout)
	{
		if (IsClosing)
			return;

		try
		{
			cancellation.Cancel();
			await Context.FlushAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			Log.LogException(ex, $"Error while shutting down the {tunnelName} tunnel");
		}

		if (forwardingTask != null)
		{
			try
			{
				// A forwarding task that outlives the timeout is only logged and left running, and
				// the socket is closed regardless.
				await forwardingTask.WaitAsync(timeout).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				Log.Log(Rebex.LogLevel.Debug, $"Waiting for {tunnelName} forwarding task timed out.");
			}
			catch (Exception ex)
			{
				Log.LogException(ex, $"Error while waiting for {tunnelName} forwarding task");
			}
		}

		await Context.CloseAsync().ConfigureAwait(false);
	}

	public TunnelChannel(string name, TlsSocket tlsSocket, int bufferSize)
	{
		cancellation = new CancellationTokenSource();
		socket = tlsSocket;
		buffer = new ArraySegment<byte>(new byte[bufferSize]);
		tunnelName = name;
	}
}
