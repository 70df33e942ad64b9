using System.Collections.Generic;

/// <summary>
/// Items kept in the order they were added and looked up by a key; a key may occur only once.
/// </summary>
internal abstract class KeyedCollection<TKey, TValue>
{
	protected readonly List<TValue> itemList = new List<TValue>();
	protected readonly Dictionary<TKey, TValue> itemLookup = new Dictionary<TKey, TValue>();

	public int Count => itemList.Count;

	/// <summary>
	/// The items in the order they were added.
	/// </summary>
	public IEnumerable<TValue> Values => itemList;

	public bool ContainsKey(TKey key) => itemLookup.ContainsKey(key);

	/// <summary>
	/// Adds the item under the key; throws ArgumentException when the key is already present.
	/// </summary>
	public void Add(TKey key, TValue value)
	{
		itemLookup.Add(key, value);
		itemList.Add(value);
	}

	public void Clear()
	{
		itemList.Clear();
		itemLookup.Clear();
	}
}
