using System;

/// <summary>
/// A pool that creates its items with the passed in creation method and
/// optionally handles items that are taken from and returned to the pool
/// with the passed in methods.
/// </summary>
internal class DelegatePool<T> : Continuation<T>
{
	private readonly Func<T> createMethod;

	private readonly Action<T>? releaseMethod;

	private readonly Action<T>? recycleMethod;

	/// <inheritdoc />
	public DelegatePool(int maxPoolSize, Func<T> create) : base(maxPoolSize)
	{
		// CreateItem calls this without a null check, so it is required here.
		if (create == null) throw new ArgumentNullException(nameof(create));
		
		createMethod = create;
	}
	
	/// <inheritdoc />
	public DelegatePool(int maxPoolSize, Func<T> create, Action<T> release, Action<T> recycle) 
		: this (maxPoolSize, create) {
		// Either hook may be null; OnItemTaken and OnItemReturned then do nothing.
		releaseMethod = release;
		recycleMethod = recycle;
	}

	/// <inheritdoc />
	protected override void OnItemTaken(T item)
	{
		// Runs the release delegate on take, not on return.
		releaseMethod?.Invoke(item);
	}

	/// <inheritdoc />
	protected override T CreateItem()
	{
		return createMethod();
	}

	/// <inheritdoc />
	protected override void OnItemReturned(T item)
	{
		recycleMethod?.Invoke(item);
	}
}
