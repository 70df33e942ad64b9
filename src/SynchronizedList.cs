using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A thread-safe list that guards every access to the underlying collection with a lock.
/// </summary>
/// <typeparam name="T">The type of element stored within the list</typeparam>
internal class SynchronizedList<T> : IEnumerable<T>
{
	private readonly List<T> items;
	private readonly object lockobj;
	/// <summary>
	/// Initializes a new instance of the <see cref="SynchronizedList&lt;T&gt;"/> class.
	/// </summary>
	public SynchronizedList()
	{
		items = new List<T>();
		lockobj = new object();
	}

	/// <summary>
	/// Adds a item to the underlying collection.
	/// </summary>
	/// <param name="item">The item to add.</param>
	public void Add(T item)
	{
		lock (lockobj)
		{
			items.Add(item);
		}
	}

	/// <summary>
	/// Adds a range of items to the underlying collection.
	/// </summary>
	/// <param name="items_to_add">The collection of items to add.</param>
	public void AddRange(IEnumerable<T> items_to_add)
	{
		lock (lockobj)
		{
			// The source is enumerated inside the lock, so a slow or blocking enumerable holds up
			// all other callers.
			items.AddRange(items_to_add);
		}
	}

	/// <summary>
	/// Removes the specified item from the underlying collection.
	/// </summary>
	/// <param name="item">The item to remove</param>
	public void Remove(T item)
	{
		lock (lockobj)
		{
			// Only the first equal item is removed; a missing item is ignored.
			items.Remove(item);
		}
	}

	/// <summary>
	/// Checks for the existence of the specified item in the underlying collection.
	/// </summary>
	/// <param name="item">The item for which to search.</param>
	/// <returns>True if the item is found, false otherwise.</returns>
	public bool Contains(T item)
	{
		lock (lockobj)
		{
			return items.Contains(item);
		}
	}

	/// <summary>
	/// Creates a shallow copy of the underlying collection.
	/// This creates a copy from which it's safe to read and modify.
	/// </summary>
	/// <returns>An unbound list with a copy of all elements in the underlying collection.</returns>
	public List<T> ToList()
	{
		lock (lockobj)
		{
			return new List<T>(items);
		}
	}

	/// <summary>
	/// Removes and returns the first item of the underlying collection.
	/// </summary>
	/// <returns>The first item of the underlying collection, or an empty optional if there is none.</returns>
	public Optional<T> TakeFirst()
	{
		lock (lockobj)
		{
			if (items.Count != 0)
			{
				// Check and removal share one lock, so two callers can never take the same item.
				var first = OptionalFactory.Some(items[0]);
				items.RemoveAt(0);
				return first;
			}
			else
			{
				return OptionalFactory.None<T>();
			}
		}
	}

	/// <summary>
	/// Copies the underlying collection to an array.
	/// </summary>
	/// <returns>An array with all elements in the underlying collection.</returns>
	public T[] ToArray()
	{
		lock (lockobj)
		{
			return items.ToArray();
		}
	}

	/// <summary>
	/// Get the current count of the underlying collection.
	/// This property is thread safe.
	/// </summary>
	public int Count
	{
		get
		{
			lock (lockobj)
			{
				return items.Count;
			}
		}
	}

	/// <summary>
	/// Get an enumerator for the underlying collection.
	/// This method is thread safe.
	/// </summary>
	/// <returns>An enumerator for the underlying collection</returns>
	public IEnumerator<T> GetEnumerator()
	{
		// Enumerates a snapshot; changes made later are not seen, and enumerating never holds the
		// lock.
		return ToList().GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// Gets the element at the specified index of the underlying collection.
	/// </summary>
	/// <value>The element at the specified index.</value>
	public T this[int index]
	{
		get
		{
			lock (lockobj)
			{
				// Out-of-range indexes throw from List, and the lock is released.
				return items[index];
			}
		}
	}

	/// <summary>
	/// Clears the underlying collection.
	/// </summary>
	public void Clear()
	{
		lock (lockobj)
		{
			items.Clear();
		}
	}
}
