using System.Collections.Generic;

/// <summary>
/// A collection of items kept in insertion order and found by key; each key is held once.
/// </summary>
internal abstract class KeyedCollection<TKey, TItem>
{
    protected readonly List<TItem> itemList = new List<TItem>();

    protected readonly Dictionary<TKey, TItem> itemLookup = new Dictionary<TKey, TItem>();

    public int Count => itemList.Count;

    /// <summary>
    /// The items in insertion order.
    /// </summary>
    public IEnumerable<TItem> Values => itemList;

    public bool ContainsKey(TKey key) => itemLookup.ContainsKey(key);

    /// <summary>
    /// Adds the item under the key; a key already present throws ArgumentException.
    /// </summary>
    public void Add(TKey key, TItem item)
    {
        itemLookup.Add(key, item);
        itemList.Add(item);
    }

    public void Clear()
    {
        itemLookup.Clear();
        itemList.Clear();
    }
}
