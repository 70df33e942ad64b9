/*
 * Presents an asynchronous IChannel through blocking socket calls: Send and Receive start a
 * channel task and block on it, bounded by Timeout. Poll can start a read into an internal buffer
 * and leave it pending in _readTask; the next Receive waits for that read, keeps its bytes in
 * _readBuffer and hands them out across later calls. A zero-byte result from that read closes
 * _endOfStream, after which Receive returns 0 and Poll returns true. Both Connect overloads throw.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Exposes an asynchronous channel as a blocking socket-like stream.
/// </summary>
internal class SocketChannelAdapter : ITransport2, IConnectionStream, IDisposable
{
	private const string CloseReadNotSupportedError = "ChannelToRebexSocketAdapter - could not reconnect socket.";

	private const int DefaultBufferSize = 8192;

	private readonly IChannel _channel;

	private readonly EndPoint _localEndPoint;
	private readonly EndPoint _remoteEndPoint;

	private bool _disposed;
	private Task<int> _readTask;
	private ByteSegment<byte> _readBuffer;
	private readonly AccessGate _endOfStream;

	/// <summary>
	/// Milliseconds; Infinite leaves channel waits unbounded, and the setter stores Infinite for
	/// zero or negative values, e.g. 0 becomes -1.
	/// </summary>
	private int _timeout = System.Threading.Timeout.Infinite;

	public SocketChannelAdapter(IChannel channel, EndPoint localEndPoint, EndPoint remoteEndPoint)
	{
		if (channel == null) throw new ArgumentNullException("channel");
		if (localEndPoint == null) throw new ArgumentNullException("localEndPoint");
		if (remoteEndPoint == null) throw new ArgumentNullException("remoteEndPoint");
		
		_channel = channel;
		_localEndPoint = localEndPoint;
		_remoteEndPoint = remoteEndPoint;
		_endOfStream = new AccessGate();
	}

	public void Dispose()
	{
		if (_disposed) return;
		
		ReleaseResources(true);
		_disposed = true;
	}

	public bool Poll(int microSeconds)
	{
		return Poll(microSeconds, SelectMode2.Default2);
	}

	public int Receive(byte[] buffer, int offset, int count)
	{
		EnsureNotDisposed();

		return Receive(buffer, offset, count, SocketFlags.None);
	}

	public int Send(byte[] buffer, int offset, int count)
	{
		EnsureNotDisposed();

		return Send(buffer, offset, count, SocketFlags.None);
	}

	public int Timeout
	{
		get
		{
			EnsureNotDisposed();
			return _timeout;
		}
		set
		{
			EnsureNotDisposed();
			_timeout = value <= 0 ? System.Threading.Timeout.Infinite : value;
		}
	}

	public bool IsConnected
	{
		get
		{
			EnsureNotDisposed();
			// Reports true whenever not disposed, without asking the channel.
			return true;
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			EnsureNotDisposed();
			return _localEndPoint;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			EnsureNotDisposed();
			return _remoteEndPoint;
		}
	}

	public bool Poll(int microSeconds, SelectMode2 mode)
	{
		EnsureNotDisposed();

		// Buffered bytes left by an earlier Receive count as readable data without touching the
		// channel; while a read is pending, _readBuffer is that read's target, not data.
		if (_readTask == null && _readBuffer.Count != 0) return true;

		if (_readTask != null)
		{
			// Yields the thread once if the read is not yet done, before the timed check.
			if (!IsReadReady(0)) Thread.Sleep(0);
			return IsReadReady(microSeconds);
		}

		// After end of stream, reporting readiness lets the caller's Receive see the 0 result.
		if (_endOfStream.IsClosed) return true;

		// Reuses the existing array at full length once it has been consumed, or allocates 8192
		// bytes on first use.
		if (_readBuffer.IsEmpty)
		{
			_readBuffer = ArrayExtensions.AsSpan<byte>(_readBuffer.Array ?? new byte[DefaultBufferSize]);
		}
		
		// Started here but not awaited; the next Receive waits for it and takes its bytes.
		_readTask = _channel.ReadAsync((ArraySegment<byte>)_readBuffer);

		return IsReadReady(microSeconds);
	}

	public void Connect(EndPoint remoteEP)
	{
		EnsureNotDisposed();
		ThrowCloseReadNotSupported();
	}

	public void Connect(string host, int port)
	{
		EnsureNotDisposed();
		ThrowCloseReadNotSupported();
	}

	public int Send(byte[] buffer, int offset, int count, SocketFlags flags)
	{
		EnsureNotDisposed();

		var arraySegment = new ArraySegment<byte>(buffer, offset, count);
		// WaitRethrowFirst blocks; with a finite Timeout, WaitAsync faults with TimeoutException
		// when the limit passes, without cancelling the write.
		Task<int> task = WithTimeout(_channel.WriteAsync(arraySegment));
		TaskExtensions.WaitRethrowFirst(task);

		return task.Result;
	}

	public int Receive(byte[] buffer, int offset, int count, SocketFlags flags)
	{
		EnsureNotDisposed();

		ByteSegment<byte> target = ArrayExtensions.AsSpan<byte>(buffer, offset, count);

		if (target.IsEmpty) return 0;

		if (_endOfStream.IsClosed) return 0;

		// While a read started by Poll is pending, _readBuffer is that read's target, not data.
		if (_readTask == null && _readBuffer.Count != 0) return ConsumeReadBuffer(target);

		if (_readTask == null)
		{
			// With nothing buffered or pending, the read goes straight into the caller's buffer.
			Task<int> task = WithTimeout(_channel.ReadAsync((ArraySegment<byte>)target));
			TaskExtensions.WaitRethrowFirst(task);

			return task.Result;
		}

		// If this wait throws, _readTask stays set, so a later Receive or Poll waits on the same
		// read.
		Task<int> t = WithTimeout(_readTask);
		TaskExtensions.WaitRethrowFirst(t);
		_readTask = null;
		int byteCount = t.Result;

		if (byteCount == 0)
		{
			_endOfStream.Close();
		}

		// Trims to the bytes read, e.g. an 8192-byte buffer with 100 bytes received becomes 100
		// long.
		_readBuffer = _readBuffer.Slice(0, byteCount);

		return ConsumeReadBuffer(target);
	}

	public void Shutdown(SocketShutdown how)
	{
		EnsureNotDisposed();

		// Shutting down receive alone does nothing; Send or Both disposes the channel and blocks
		// until that finishes.
		if (how == SocketShutdown.Receive) return;

		_channel.DisposeAsync().AsTask().Wait();
	}

	public void Close()
	{
		Dispose();
	}

	protected void ReleaseResources(bool disposing)
	{
		if (disposing)
		{
			_channel.Dispose();
		}
	}

	private Task<int> WithTimeout(Task<int> task)
	{
		if (_timeout != System.Threading.Timeout.Infinite)
		{
			return task.WaitAsync(TimeSpan.FromMilliseconds(_timeout));
		}

		return task;
	}

	private void EnsureNotDisposed()
	{
		if (_disposed)
		{
			throw new ObjectDisposedException(typeof (SocketChannelAdapter).FullName);
		}
	}

	private void ThrowCloseReadNotSupported()
	{
		throw new InvalidOperationException(CloseReadNotSupportedError);
	}

	private bool IsReadReady(int microSeconds)
	{
		int c = microSeconds;

		// The loop runs at most once; a zero wait only checks completion.
		while (c != 0)
		{
			if (_readTask.IsCompleted) return true;

			// Converts microseconds to milliseconds; 2500 microseconds becomes a 2 ms wait, and a
			// negative time waits without limit, as Socket.Poll does.
			int sleepTime = microSeconds < 0 ? System.Threading.Timeout.Infinite : Convert.ToInt32(microSeconds * 0.001);
			_readTask.Wait(sleepTime);
			break;
		}

		return _readTask.IsCompleted;
	}

	private int ConsumeReadBuffer(ByteSegment<byte> target)
	{
		// E.g. a 30-byte target and 100 buffered bytes copies 30 and leaves the 70 after them for
		// the next call.
		int readCount = Math.Min(target.Length, _readBuffer.Length);

		ByteSegment<byte> unreadSlice = _readBuffer.Slice(0, readCount);
		unreadSlice.CopyTo(target);

		// A fully consumed buffer is cleared and left empty over its array, so the next poll can
		// reuse it at full size.
		_readBuffer = readCount < _readBuffer.Length
			? _readBuffer.Slice(readCount)
			: ArrayFactory.Reset(ArrayExtensions.AsSpan<byte>(_readBuffer.Array)).Slice(0, 0);

		return readCount;
	}
}
