/*
 * Keeps a lockable list of subscribed endpoints and re-checks each one's certificate on demand or
 * on a lazily created timer. AddSubscription loads the first certificate before the endpoint joins
 * the list. Dispatch then polls every listed endpoint, collects those whose certificate thumbprint
 * changed, stores the new certificate, and runs per-endpoint and batch callbacks. Errors thrown by
 * the callbacks are rethrown once all callbacks have run, and OnTimer passes them to
 * ErrorCallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

internal class SubscriptionManager : IEnumerable<ProxyEndpoint>
{
	private readonly LockScope lockScope;

	/// <summary>
	/// Process-wide shared instance, built with locking turned on.
	/// </summary>
	public static readonly SubscriptionManager Default = new SubscriptionManager(true);

	private readonly Lazy<Timer> timer;

	/// <summary>
	/// Held for the whole of a Dispatch run so that overlapping runs, such as a timer tick during a
	/// manual call, return at once instead of polling twice.
	/// </summary>
	private readonly AtomicFlag busy = new AtomicFlag();

	private readonly List<ProxyEndpoint> endpoints = new List<ProxyEndpoint>();

	public Action<IList<CertificateValidationArgs>> BatchCallback;

	public Action<Exception> ErrorCallback;

	public ExpressionTransform DefaultTarget;

	public int Count
	{
		get
		{
			// A null scope from AcquireLock is allowed and is simply not disposed; the other
			// locked sections follow the same pattern.
			IDisposable scope;
			int count;

			scope = lockScope.AcquireLock();
			try
			{
				count = this.endpoints.Count;
			}
			finally
			{
				if (scope != null)
				{
					scope.Dispose();
				}
			}
			return count;
		}
	}

	public SubscriptionManager(bool synchronize = true)
	{
		this.lockScope = new LockScope(synchronize);
		this.timer = new Lazy<Timer>(this.CreateTimer);
	}

	public ProxyEndpoint Subscribe(string uri, SubscriptionOptions options = null)
	{
		// The options go both to the URI parser and to the endpoint.
		return this.AddSubscription(CertificateUri.Parse(uri, options), options);
	}

	public ProxyEndpoint SubscribeTo(string uri, ExpressionTransform target)
	{
		return this.SubscribeUri(CertificateUri.Parse(uri, null), target);
	}

	public ProxyEndpoint SubscribeUri(CertificateUri uri, ExpressionTransform target)
	{
		// Only Target is set, so every other option keeps its constructor default, such as
		// AutoReconnect true.
		return this.AddSubscription(uri, new SubscriptionOptions()
		{
			Target = target
		});
	}

	public ProxyEndpoint AddSubscription(CertificateUri uri, SubscriptionOptions options = null)
	{
		if (uri == null)
		{
			throw new ArgumentNullException("uri");
		}

		// Target precedence: options.Target, then DefaultTarget, then null.
		ExpressionTransform target = (options != null ? options.Target : null) ?? this.DefaultTarget;
		// The certificate loads before the lock is taken, so slow loading never blocks other
		// callers; if it throws, nothing is added.
		CertificateChain certificate = uri.LoadCore(options, target);

		ProxyEndpoint endpoint = new ProxyEndpoint(uri, options)
		{
			Certificate = certificate
		};

		IDisposable scope = this.lockScope.AcquireLock();
		try
		{
			this.endpoints.Add(endpoint);
		}
		finally
		{
			if (scope != null)
			{
				scope.Dispose();
			}
		}
		return endpoint;
	}

	public bool Unsubscribe(ProxyEndpoint endpoint)
	{
		bool removed;

		IDisposable scope = this.lockScope.AcquireLock();
		try
		{
			// Returns false when the endpoint is absent; only the first equal entry is removed.
			removed = this.endpoints.Remove(endpoint);
		}
		finally
		{
			if (scope != null)
			{
				scope.Dispose();
			}
		}
		return removed;
	}

	public void Dispatch()
	{
		Action<CertificateValidationArgs> handler;

		if (!this.busy.TryAcquire())
		{
			return;
		}

		try
		{
			int index = 0;
			List<Exception> exceptions = null;
			List<CertificateValidationArgs> changes = null;

			while (true)
			{
				ProxyEndpoint endpoint;
				// The lock covers only reading the next entry, so certificate lookups run with the
				// list unlocked.
				IDisposable scope = this.lockScope.AcquireLock();
				try
				{
					if (index >= this.endpoints.Count)
					{
						break;
					}
					endpoint = this.endpoints[index++];
				}
				finally
				{
					if (scope != null)
					{
						scope.Dispose();
					}
				}

				CertificateChain current = endpoint.Certificate;
				CertificateChain loaded;
				try
				{
					ExpressionTransform target = endpoint.Policy ?? this.DefaultTarget;
					ConnectResult result = endpoint.Address.FindCertificates(endpoint.Options, target);
					// Any non-default status, a missing credential or info, an unchanged
					// thumbprint (compared ignoring case) or an exception skips the endpoint
					// without recording a change.
					if (result.Status != default)
					{
						continue;
					}

					loaded = result.Credential;
					if (loaded == null || loaded.Info == null)
					{
						continue;
					}

					if (current != null)
					{
						CertificateInfo currentInfo = current.Info;
						string currentThumbprint = currentInfo != null ? currentInfo.Thumbprint : null;
						if (StringExtensions.EqualsIgnoreCase(loaded.Info.Thumbprint, currentThumbprint))
						{
							continue;
						}
					}
				}
				catch
				{
					continue;
				}

				if (changes == null)
				{
					changes = new List<CertificateValidationArgs>();
				}
				changes.Add(new CertificateValidationArgs(endpoint, current, loaded));
			}

			if (changes == null)
			{
				return;
			}

			for (int i = 0; i < changes.Count; i++)
			{
				CertificateValidationArgs change = changes[i];
				// The new certificate is stored before the handler runs, so handlers already see
				// it on the endpoint.
				change.Handle.Certificate = change.ServerCertificate;
				handler = change.Handle.ConnectionHandler;
				if (handler != null)
				{
					try
					{
						handler(change);
					}
					catch (Exception exc)
					{
						if (exceptions == null)
						{
							exceptions = new List<Exception>();
						}
						exceptions.Add(exc);
					}
				}
			}

			Action<IList<CertificateValidationArgs>> batchCallback = this.BatchCallback;
			if (batchCallback != null)
			{
				try
				{
					// The batch callback gets the whole change list even when some per-endpoint
					// handlers threw.
					batchCallback(changes);
				}
				catch (Exception exc)
				{
					if (exceptions == null)
					{
						exceptions = new List<Exception>();
					}
					exceptions.Add(exc);
				}
			}

			if (exceptions != null && exceptions.Count != 0)
			{
				// Example: one failing handler gives an InvalidOperationException wrapping it; a
				// failing handler plus a failing batch callback give an AggregateException holding
				// both.
				if (exceptions.Count == 1)
				{
					throw new InvalidOperationException("An error occurred in the user callback.", exceptions[0]);
				}
				throw new AggregateException("Multiple errors occurred in the user callback.", exceptions);
			}
		}
		finally
		{
			this.busy.Release();
		}
	}

	public void SetPeriod(TimeSpan period, bool startNow = false, bool allowShortPeriod = false)
	{
		// An infinite period skips both range checks; with startNow the timer then fires once
		// immediately and never repeats.
		if (period != Timeout.InfiniteTimeSpan)
		{
			if (period < TimeSpan.FromSeconds(1))
			{
				throw new ArgumentOutOfRangeException("period", "Timeout must be greater than 1 second.");
			}

			// Example: 30 seconds is accepted only when allowShortPeriod is true; 0.5 seconds is
			// always rejected.
			if (!allowShortPeriod && period < TimeSpan.FromMinutes(1))
			{
				throw new ArgumentException("Timeout must be greater than 1 minute.", "period");
			}
		}

		this.timer.Value.Change(startNow ? TimeSpan.Zero : period, period);
	}

	public void StopTimer()
	{
		// Creates the timer if it was not yet created, leaving it idle.
		this.timer.Value.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
	}

	private void OnTimer(object state)
	{
		try
		{
			this.Dispatch();
		}
		catch (Exception exc)
		{
			// Without an ErrorCallback the exception is swallowed, so a failing dispatch never
			// escapes the timer thread.
			Action<Exception> errorCallback = this.ErrorCallback;
			if (errorCallback != null)
			{
				errorCallback(exc);
			}
		}
	}

	IEnumerator<ProxyEndpoint> IEnumerable<ProxyEndpoint>.GetEnumerator()
	{
		IEnumerator<ProxyEndpoint> enumerator;

		IDisposable scope = this.lockScope.AcquireLock();
		try
		{
			enumerator = this.endpoints.GetEnumerator();
		}
		finally
		{
			if (scope != null)
			{
				scope.Dispose();
			}
		}
		return enumerator;
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		IEnumerator enumerator;

		IDisposable scope = this.lockScope.AcquireLock();
		try
		{
			enumerator = this.endpoints.GetEnumerator();
		}
		finally
		{
			if (scope != null)
			{
				scope.Dispose();
			}
		}
		return enumerator;
	}

	private Timer CreateTimer()
	{
		// Created with both times infinite, so it never fires until SetPeriod calls Change.
		return new Timer(this.OnTimer, null, Timeout.Infinite, Timeout.Infinite);
	}
}
