using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Specialized collection of ASN.1 nodes.
/// </summary>
public abstract class Asn1Collection<T> : Asn1CollectionBase, IList<T>
{
	private readonly List<T> mItems;

	bool mReadOnly = false;

	#region Constructors

	/// <summary>
	/// The list passed to the base is cast back here, so the generic and non-generic views share
	/// one list and Count, CopyTo and enumeration on the base always see the same items.
	/// </summary>
	internal Asn1Collection(Asn1Type type) : base(type, new List<T>())
	{
		mItems = (List<T>)InnerList;
	}

	#endregion

	internal IList<T> Items { get { return mItems; } }

	#region Collection

	/// <summary>
	/// Locking is one-way: nothing shown resets the flag. Reads, Contains, IndexOf and CopyTo still
	/// work once locked.
	/// </summary>
	internal void MakeReadOnly()
	{
		mReadOnly = true;
	}

	internal void ThrowIfReadOnly()
	{
		if (mReadOnly == true)
		{
			throw new CryptographicException("Collection is read-only.");
		}
	}

	/// <summary>
	/// Every add, insert and set calls this. Subclasses can override it to reject more items, but
	/// should keep the null check.
	/// </summary>
	internal virtual void ValidateItem(T item, string argName)
	{
		if (item == null)
			throw new ArgumentNullException(argName);
	}

	#region ICollection implementation

	/// <summary>
	/// Returns true if collection is read-only.
	/// </summary>
	public bool IsReadOnly { get { return mReadOnly; } }
	/// <summary>
	/// Adds item to collection.
	/// </summary>
	public void Add(T item) { AddItem(item); }
	/// <summary>
	/// Public mutators only forward to these virtual methods, so an override here changes what Add
	/// does too.
	/// </summary>
	internal virtual void AddItem(T item)
	{
		ValidateItem(item, "item");

		// The item is validated before the lock is checked, so a null item passed to a locked
		// collection raises ArgumentNullException, not CryptographicException.
		ThrowIfReadOnly();
		mItems.Add(item);
	}
	/// <summary>
	/// Removes all items from collection.
	/// </summary>
	public void Clear() { ClearItems(); }
	internal virtual void ClearItems()
	{
		ThrowIfReadOnly();
		mItems.Clear();
	}
	/// <summary>
	/// Gets value indicating whether the collection contains a specified item.
	/// </summary>
	public bool Contains(T item) { return mItems.Contains(item); }
	/// <summary>
	/// Gets the 0-based index of an item. Returns -1 if item not found.
	/// </summary>
	public int IndexOf(T item) { return mItems.IndexOf(item); }
	/// <summary>
	/// Copies the collection into an array of T.
	/// </summary>
	public void CopyTo(T[] array, int index) { mItems.CopyTo(array, index); }
	/// <summary>
	/// Removes an item from the collection.
	/// </summary>
	public bool Remove(T item)
			{
				return RemoveItem(item);
			}
	internal virtual bool RemoveItem(T item)
	{
		ThrowIfReadOnly();
		return mItems.Remove(item);
	}
	/// <summary>
	/// Removes an item at the specified index from the collection.
	/// </summary>
	public void RemoveAt(int index)
			{
				RemoveItemAt(index);
			}
	internal virtual void RemoveItemAt(int index)
	{
		ThrowIfReadOnly();
		mItems.RemoveAt(index);
	}
	/// <summary>
	/// Inserts an item at the specified index in the collection.
	/// </summary>
	public void Insert(int index, T item)
			{
				InsertItem(index, item);
			}
	internal virtual void InsertItem(int index, T item)
	{
		ValidateItem(item, "item");

		ThrowIfReadOnly();
		mItems.Insert(index, item);
	}
	/// <summary>
	/// Gets/sets an item at specified index.
	/// </summary>
	public T this[int index]
	{
		get { return mItems[index]; }
		set { SetItem(index, value); }
	}
	internal virtual void SetItem(int index, T value)
	{
		ValidateItem(value, "value");

		ThrowIfReadOnly();
		mItems[index] = value;
	}

	/// <summary>
	/// Returns an enumerator for the collection.
	/// </summary>
	public IEnumerator<T> GetItemEnumerator()
	{
		return ((IEnumerable<T>)mItems).GetEnumerator();
	}
	IEnumerator<T> IEnumerable<T>.GetEnumerator()
	{
		return GetItemEnumerator();
	}

	#endregion

	#endregion
}

/// <summary>
/// ASN.1 collection. Implements <see cref="ICollection"/>.
/// </summary>
public abstract class Asn1CollectionBase : IAsn1Node, IEnumerable, ICollection
{
	private readonly Rebex.Security.Cryptography.Asn1.Asn1Type m_type;
	private readonly IList mList;

	internal Asn1CollectionBase(Asn1Type type, IList src)
	{
		m_type = type;
		mList = src;
	}

	#region Asn1Node implementation

	void IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int nodeIndex)
	{
		Asn1Encoder.CheckExpected(m_type, type, isConstructed);
	}
	/// <summary>
	/// A collection can be checked against an expected tag and written, but it cannot build
	/// children while parsing, so any encoded element inside it makes parsing fail.
	/// </summary>
	IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int nodeIndex)
	{
		throw new NotSupportedException("The collection does not implement an ASN.1 parser.");
	}
	void IAsn1Node.GrowNode(byte[] data, int offset, int count)
	{}
	void IAsn1Node.Finish()
	{}

	#region ICollection implementation

	/// <summary>
	/// Returns the number of items in the collection.
	/// </summary>
	public int Count { get { return mList.Count; } }
	/// <summary>
	/// Gets an iterator for the collection.
	/// </summary>
	public IEnumerator GetEnumerator()
	{
		return mList.GetEnumerator();
	}
	/// <summary>
	/// Items are written under the tag given at construction, in list order.
	/// </summary>
	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.WriteSet(m_type, mList);
	}
	/// <summary>
	/// Returns true if the collection is synchronized.
	/// </summary>
	public bool IsSynchronized
	{
		get { return mList.IsSynchronized; }
	}
	/// <summary>
	/// Copies the collection into an array.
	/// </summary>
	public void CopyTo(Array array, int index)
	{
		mList.CopyTo(array, index);
	}
	/// <summary>
	/// Returns an object that can be used to synchronize the collection.
	/// </summary>
	public object SyncRoot
	{
		get { return mList.SyncRoot; }
	}

	#endregion

	internal IList InnerList { get { return mList; } }

	#endregion
}
