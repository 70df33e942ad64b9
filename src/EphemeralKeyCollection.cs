using System.Collections.Generic;

/// <summary>
/// The ephemeral (EC)DHE keys of a handshake, at most one per named group. Adding a key for a
/// group that already has one replaces and disposes the old key.
/// </summary>
internal class EphemeralKeyCollection
{
	private readonly List<EphemeralKey> _keys = new List<EphemeralKey>();

	public IEnumerable<EphemeralKey> Keys => _keys;

	public void Add(EphemeralKey key)
	{
		if (key == null) throw new System.ArgumentNullException(nameof(key));

		int index = _keys.FindIndex(k => k.Group == key.Group);
		if (index < 0)
		{
			_keys.Add(key);
			return;
		}

		EphemeralKey old = _keys[index];
		_keys[index] = key;
		if (!ReferenceEquals(old, key))
			old.Dispose();
	}

	/// <summary>
	/// Returns the key for the group, or null when there is none.
	/// </summary>
	public EphemeralKey Find(NamedGroup2 group) => _keys.Find(k => k.Group == group);

	public bool Contains(NamedGroup2 group) => _keys.Exists(k => k.Group == group);

	/// <summary>
	/// Disposes and removes all keys.
	/// </summary>
	public void Clear()
	{
		foreach (EphemeralKey key in _keys)
			key.Dispose();
		_keys.Clear();
	}
}
