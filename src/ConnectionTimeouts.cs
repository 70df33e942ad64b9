using System;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Control time parameters for sockets.
/// </summary>
internal class ConnectionTimeouts
{
	private TimeSpan _readTimeout;
	private TimeSpan _writeTimeout;
	private TimeSpan _pollTimeout;

	/// <summary>
	/// Time limit for read operations.
	/// </summary>
	public virtual TimeSpan ReadTimeout
	{
		get
		{
			return _readTimeout;
		}
		private set
		{
			_readTimeout = value;
		}
	}

	/// <summary>
	/// Time limit for write operations.
	/// </summary>
	public virtual TimeSpan WriteTimeout
	{
		get
		{
			return _writeTimeout;
		}
		private set
		{
			_writeTimeout = value;
		}
	}

	/// <summary>
	/// Time limit for poll operations.
	/// </summary>
	public virtual TimeSpan PollTimeout
	{
		get
		{
			return _pollTimeout;
		}
		private set
		{
			_pollTimeout = value;
		}
	}

	/// <summary>
	/// Read timeout value in milliseconds.
	/// </summary>
	public virtual int ReadTimeoutMilliseconds
	{
		get
		{
			return GetMilliseconds(ReadTimeout);
		}
	}

	/// <summary>
	/// Write timeout value in milliseconds.
	/// </summary>
	public virtual int WriteTimeoutMilliseconds
	{
		get
		{
			return GetMilliseconds(WriteTimeout);
		}
	}

	/// <summary>
	/// Poll timeout value in milliseconds.
	/// </summary>
	public virtual int PollTimeoutMilliseconds
	{
		get
		{
			return GetMilliseconds(PollTimeout);
		}
	}

	/// <summary>
	/// Value is initialized with Infinite timeout values.
	/// </summary>
	public static ConnectionTimeouts Infinite = new ConnectionTimeouts(-1);

	public ConnectionTimeouts(TimeSpan timeout, TimeSpan writetimeout, TimeSpan pollTimeout)
	{
		ReadTimeout = timeout;
		WriteTimeout = writetimeout;
		PollTimeout = pollTimeout;
	}

	/// <summary>
	/// The chained call already sets poll to infinite, so the two assignments below repeat the read
	/// and write values.
	/// </summary>
	public ConnectionTimeouts(TimeSpan timeout, TimeSpan writetimeout)
		: this(timeout, writetimeout, GetInfinite())
	{
		ReadTimeout = timeout;
		WriteTimeout = writetimeout;
	}

	public ConnectionTimeouts(int timeout, int writetimeout, int pollTimeout)
		: this(
			TimeSpan.FromMilliseconds(timeout), 
			TimeSpan.FromMilliseconds(writetimeout), 
			TimeSpan.FromMilliseconds(pollTimeout))
	{
	}

	/// <summary>
	/// A poll of -1 milliseconds becomes Timeout.Infinite once converted back through
	/// GetMilliseconds.
	/// </summary>
	public ConnectionTimeouts(int timeout, int writetimeout)
		: this(timeout, writetimeout, -1)
	{
	}

	public ConnectionTimeouts(TimeSpan timeout)
		: this(timeout, timeout, timeout)
	{
	}

	public ConnectionTimeouts(int timeout)
		: this(timeout, timeout, timeout)
	{
	}

	private static TimeSpan GetInfinite()
	{
		return TimeSpan.FromMilliseconds(Timeout.Infinite);
	}

	/// <summary>
	/// Zero, negative and values above int.MaxValue all map to Timeout.Infinite, so 0 ms never
	/// means "return at once"; 1500.7 ms becomes 1500.
	/// </summary>
	private int GetMilliseconds(TimeSpan timeout)
	{
		double db = timeout.TotalMilliseconds;

		// The loop body runs at most once; it acts as a guarded early return.
		while (db > 0)
		{
			if (timeout.TotalMilliseconds > int.MaxValue)
			{
				break;
			}
			return (int) timeout.TotalMilliseconds;
		}

		return Timeout.Infinite;
	}

	/// <summary>
	/// Returns new instance with read, write or poll timeouts changed.
	/// </summary>
	public ConnectionTimeouts WithTimeouts(int? readTimeout = null, int? writeTimeout = null, int? pollTimeout = null)
	{
		// Unspecified limits are copied as milliseconds, so sub-millisecond parts and zero values
		// come back as -1 or truncated.
		return new ConnectionTimeouts(
			(readTimeout.HasValue == true) ? readTimeout.GetValueOrDefault() : ReadTimeoutMilliseconds,
			(writeTimeout.HasValue == true) ? writeTimeout.GetValueOrDefault() : WriteTimeoutMilliseconds,
			(pollTimeout.HasValue == true) ? pollTimeout.GetValueOrDefault() : PollTimeoutMilliseconds);
	}
}
