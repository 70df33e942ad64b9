using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Provides thread-local storage of data and stores separately
/// any exceptions that were thrown when the value factory was being invoked.
/// </summary>
/// <typeparam name="TValue">The type of the data that is stored in this thread-local storage.</typeparam>
internal class PerThreadLazy<TValue> : IDisposable
{
	/// <summary>
	/// This class is needed for storing data + exception.
	/// </summary>
	private class ValueOrError
	{
		/// <summary>
		/// The stored value.
		/// </summary>
		private TValue value;

		/// <summary>
		/// The exception thrown by the value factory, if any.
		/// </summary>
		private Exception exception;

		/// <summary>
		/// Gets or sets a value.
		/// </summary>
		/// <value>The value.</value>
		public TValue Value
		{
			get
			{
				if (Exception != null)
				{
					// A factory failure is kept and thrown again on every read from that thread,
					// so the factory never runs a second time for it.
					throw Exception;
				}

				return value;
			}
			private set { this.value = value; }
		}

		/// <summary>
		/// Gets or sets an exception.
		/// </summary>
		/// <value>The exception.</value>
		private Exception Exception
		{
			get { return exception; }
			set { exception = value; }
		}

		/// <summary>
		/// Converts the value to an instance of <see cref="ValueOrError"/>.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Instance of <see cref="ValueOrError"/>.</returns>
		public static implicit operator ValueOrError(TValue value)
		{
			return new ValueOrError {Value = value};
		}

		/// <summary>
		/// Converts the specified exception to <see cref="ValueOrError"/>.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <returns>Instance of <see cref="ValueOrError"/>.</returns>
		public static implicit operator ValueOrError(Exception exception)
		{
			return new ValueOrError {Exception = exception};
		}
	}

	/// <summary>
	/// Creates the stored entry for a thread.
	/// </summary>
	private readonly Func<int, ValueOrError> boundGetOrCreateValueFunction;

	/// <summary>
	/// This variable stores the data.
	/// </summary>
	private readonly ConcurrentDictionary<int, ValueOrError> storage;

	/// <summary>
	/// This tells us whether we are disposed yet.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// Initializes a new instance of the <see cref="PerThreadLazy&lt;TValue&gt;"/> class and uses
	/// the default value for initializing the local storage.
	/// </summary>
	public PerThreadLazy()
	{
		// Without a factory every thread starts with default(TValue) and no error can be recorded.
		boundGetOrCreateValueFunction = threadId => default(TValue);

		storage = new ConcurrentDictionary<int, ValueOrError>();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="PerThreadLazy&lt;TValue&gt;"/> class and uses
	/// the specified delegate for initializing the local storage.
	/// </summary>
	/// <param name="valueFactory">The factory that will be used to initialize the local storage value. It cannot be null.</param>
	public PerThreadLazy(Func<TValue> valueFactory)
	{
		if (valueFactory == null)
		{
			throw new ArgumentNullException("valueFactory");
		}

		// Exceptions are caught and stored as the entry instead of escaping GetOrAdd, so a failed
		// creation still counts as created.
		boundGetOrCreateValueFunction = threadId =>
		{
			try
			{
				return valueFactory();
			}
			catch (Exception ex)
			{
				return ex;
			}
		};

		storage = new ConcurrentDictionary<int, ValueOrError>();
	}

	/// <summary>
	/// Gets a value indicating a thread-local value.
	/// </summary>
	/// <value>The value.</value>
	public TValue Value
	{
		get
		{
			CheckDisposed();

			// The key is the Thread object's hash code, not ManagedThreadId. GetOrAdd may call the
			// factory more than once under a race, but only one result is stored.
			return storage.GetOrAdd(
				Thread.CurrentThread.GetHashCode(),
				boundGetOrCreateValueFunction).Value;
		}

		set
		{
			CheckDisposed();
			// Setting replaces any stored error, so a later read returns this value.
			storage[Thread.CurrentThread.GetHashCode()] = value;
		}
	}

	/// <summary>
	/// Gets a list of all values of type <typeparamref name="TValue"/> that this thread-local
	/// storage holds for all threads.
	/// </summary>
	/// <value>List of all constructed instances.</value>
	public IList<TValue> AllValues
	{
		get
		{
			CheckDisposed();
			// Reading every entry's Value throws at the first thread whose factory failed.
			return storage.Values.Select(x => x.Value).ToList();
		}
	}

	/// <summary>
	/// Gets a value indicating whether a value has been created for the current thread.
	/// </summary>
	/// <value><c>true</c> if a value exists for the current thread.</value>
	public bool IsValueCreated
	{
		get
		{
			CheckDisposed();
			// True also when the factory threw, because the error is stored as the entry.
			return storage.ContainsKey(Thread.CurrentThread.GetHashCode());
		}
	}

	/// <summary>
	/// Clears all values that have been stored in the thread local storage.
	/// </summary>
	public void Dispose()
	{
		// The disposed flag is not synchronized, so concurrent Dispose calls may both clear the
		// storage; clearing twice does no harm.
		if (disposed) return;
		Dispose(true);
		GC.SuppressFinalize(this);
		disposed = true;
	}

	/// <summary>
	/// Removes the data from the store for the current thread.
	/// </summary>
	public void Remove()
	{
		CheckDisposed();
		ValueOrError removedValue;
		storage.TryRemove(Thread.CurrentThread.GetHashCode(), out removedValue);
	}

	/// <summary>
	/// Clears the whole stored data, for all threads.
	/// </summary>
	public void Reset()
	{
		CheckDisposed();
		DisposeAndClearCollection();
	}

	/// <summary>
	/// For internal purposes only.
	/// </summary>
	/// <param name="disposing">if set to <c>true</c> [disposing].</param>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing) return;
		DisposeAndClearCollection();
	}

	/// <summary>
	/// Checks whether we are disposed or not.
	/// </summary>
	private void CheckDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().FullName);
	}

	/// <summary>
	/// Clears the storage from values of all threads.
	/// </summary>
	private void DisposeAndClearCollection()
	{
		storage.Clear();
	}

	/// <summary>
	/// The Destructor for the Thread Local
	/// </summary>
	~PerThreadLazy()
	{
		// The finalizer passes false, so the storage is left alone and the GC reclaims it with the
		// object.
		Dispose(false);
	}
}
