using System;
using System.Threading;

/// <summary>
/// Binds a value in a specific thread-local storage. The storage must provide
/// public Value setter.
/// </summary>
/// <typeparam name="TValue">Type of a value being stored.</typeparam>
internal struct ThreadLocalScope<TValue> : IDisposable
{
	/// <summary>
	/// Disposing writes default(TValue) rather than the previous value, so nested scopes on one
	/// slot do not restore the outer value.
	/// </summary>
	private readonly ThreadLocal<TValue> field;

	/// <summary>
	/// Initializes a new instance of the <see cref="ThreadLocalScope{TValue}"/> struct.
	/// </summary>
	/// <param name="slot">The thread-local slot.</param>
	/// <param name="value">The value to bind.</param>
	public ThreadLocalScope(TValue value, ThreadLocal<TValue> slot)
	{
		field = slot;
		slot.Value = value;
	}

	/// <summary>
	/// Explicit implementation: callers need a using statement or an IDisposable cast to end the
	/// scope.
	/// </summary>
	void IDisposable.Dispose()
	{
		field.Value = default(TValue);
	}
}
