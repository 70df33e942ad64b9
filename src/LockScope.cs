/*
 * Hands out IDisposable guards over one private Monitor, or a shared no-op guard when built with
 * useLock false, so callers can write the same using block either way.
 */
using System;
using System.Threading;

internal class LockScope
{
	private class NullLockRelease : IDisposable
	{
		public static readonly IDisposable Instance = new NullLockRelease();

		void IDisposable.Dispose()
		{
		}
	}

	private class MonitorLockRelease : IDisposable
	{
		private readonly object lockObject = new object();

		public IDisposable Enter()
		{
			Monitor.Enter(lockObject);
			return this;
		}

		/// <summary>
		/// On timeout the no-op guard is returned, so disposing it never calls Monitor.Exit on a
		/// lock this thread does not hold.
		/// </summary>
		public IDisposable TryEnter(int timeout, out bool acquired)
		{
			acquired = Monitor.TryEnter(lockObject, timeout);
			if (!acquired)
			{
				return NullLockRelease.Instance;
			}
			return this;
		}

		/// <summary>
		/// Each successful Enter or TryEnter needs exactly one Dispose; the Monitor is reentrant,
		/// so nested entries on one thread need matching disposals.
		/// </summary>
		void IDisposable.Dispose()
		{
			Monitor.Exit(lockObject);
		}
	}

	private readonly MonitorLockRelease monitor;

	public LockScope(bool useLock)
	{
		if (useLock)
		{
			monitor = new MonitorLockRelease();
		}
	}

	public IDisposable AcquireLock()
	{
		if (monitor != null)
		{
			return monitor.Enter();
		}
		return NullLockRelease.Instance;
	}

	public IDisposable TryAcquireLock(int timeout, out bool acquired)
	{
		bool flag = false;
		acquired = flag;
		if (monitor != null)
		{
			return monitor.TryEnter(timeout, out acquired);
		}
		return NullLockRelease.Instance;
	}
}
