/*
 * Wraps a Socket and one reusable SocketAsyncEventArgs to give blocking sends and a single
 * outstanding receive that reports through a callback. ReceiveAsync stores the callback under a
 * lock on the socket and starts the receive. When the receive completes synchronously it runs the
 * completion handler at once. When starting the receive throws, it reports a SocketException with
 * zero bytes after the lock is released.
 */
using System;
using System.Net;
using System.Net.Sockets;

#pragma warning disable SA1600 // Elements should be documented, as the documentation is waste of space for internal classes.

internal sealed class AsyncSocket
{
	private readonly Socket socket;
	private readonly SocketAsyncEventArgs saea;
	/// <summary>
	/// Set while a receive is outstanding, because the single saea can carry only one operation at
	/// a time.
	/// </summary>
	private bool isReceivePending;
	private Action<SocketException?, int>? receiveCallback;

	public EndPoint? LocalEndPoint => socket.LocalEndPoint;
	public EndPoint? RemoteEndPoint => socket.RemoteEndPoint;

	public void Send(byte[] buffer, int offset, int count)
	{
		socket.Send(buffer, offset, count, SocketFlags.None);
	}

	private void BeginReceiveCallback(SocketException? exception, int count)
	{
		Action<SocketException?, int> cb = receiveCallback!;
		// Cleared before invoking, so the callback can start another ReceiveAsync without hitting
		// the pending check.
		receiveCallback = null;
		isReceivePending = false;
		cb(exception, count);
	}

	private void SaeaCompletedCallback(object? sender, SocketAsyncEventArgs saea)
	{
		int requestedCount = this.saea.BytesTransferred;
		BeginReceiveCallback((saea.SocketError != SocketError.Success) ? new SocketException((int)saea.SocketError) : null, requestedCount);
	}

	public void ReceiveAsync(byte[] buffer, int offset, int count, Action<SocketException?, int> callback)
	{
		var controlSocket = socket;

		SocketException? ex;
		lock (controlSocket)
		{
			if (isReceivePending)
				throw new InvalidOperationException("Receive operation is already pending.");
			isReceivePending = true;
			this.receiveCallback = callback;
			saea.SetBuffer(buffer, offset, count);

			try
			{
				// A false result means the receive already finished synchronously, so the result
				// is delivered here.
				if (controlSocket.ReceiveAsync(saea) == false)
					SaeaCompletedCallback(controlSocket, saea);
				ex = null;
			}
			catch (ObjectDisposedException)
			{
				// A disposed socket is reported to the callback as a Shutdown socket error instead
				// of being thrown.
				ex = new SocketException((int)SocketError.Shutdown);
			}
			catch (SocketException sockEx)
			{
				ex = sockEx;
			}
			catch
			{
				const SocketError unspecifiedError = (SocketError)(-1);
				ex = new SocketException((int)unspecifiedError);
			}
		}

		// doing the callback outside lock
		if (ex is not null)
			BeginReceiveCallback(ex, 0);
	}

	public void Shutdown(SocketShutdown type)
	{
		socket.Shutdown(type);
	}

	public void CloseSockets()
	{
		socket.Dispose();
		saea.Dispose();
	}
}
