/*
 * Keeps the process-wide license key and a list of extra registered keys, and passes each change
 * on to KeyCheckUtils. KeyCollection wraps a list and locks that list in every operation. The
 * LicenseKey property takes the same lock through SyncRoot, so single-key and collection updates
 * never interleave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

internal static class LicenseManager
{
	private class KeyCollection : ICollection<string>, IEnumerable<string>, IEnumerable
	{
		private readonly List<string> items;

		public object SyncRoot => items;

		public bool IsReadOnly => false;

		public int Count
		{
			get
			{
				object obj = items;
				bool lockTaken = false;
				try
				{
					Monitor.Enter(obj, ref lockTaken);
					return items.Count;
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(obj);
					}
				}
			}
		}

		public KeyCollection()
		{
			items = new List<string>();
		}

		public void Add(string item)
		{
			object obj = items;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				// The key goes to KeyCheckUtils first. A non-null result aborts with its message
				// before the list changes, so a rejected key is never stored. Duplicates are not
				// checked.
				Rebex.Utils.KeyCheckException ex = KeyCheckUtils.Add(item, item);
				if (ex != null)
				{
					throw new InvalidOperationException(ex.Message);
				}
				items.Add(item);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public void Clear()
		{
			object obj = items;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				// Each stored key is unregistered before the list is emptied.
				IEnumerator<string> enumerator = items.GetEnumerator();
				while (enumerator.MoveNext())
				{
					KeyCheckUtils.ehz(enumerator.Current);
				}
				items.Clear();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public bool Contains(string item)
		{
			object obj = items;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				return items.Contains(item);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public void CopyTo(string[] array, int arrayIndex)
		{
			object obj = items;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				items.CopyTo(array, arrayIndex);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public IEnumerator<string> GetEnumerator()
		{
			object obj = items;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				// Returns an enumerator over a copy, so callers enumerate outside the lock and
				// later changes do not affect it.
				return new List<string>(items).GetEnumerator();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public bool Remove(string item)
		{
			object obj = items;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				// ehz is called whether or not the list holds the item.
				KeyCheckUtils.ehz(item);
				return items.Remove(item);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	private static readonly KeyCollection keys = new KeyCollection();

	private static string licenseKey;

	public static string LicenseKey
	{
		get
		{
			object syncRoot = LicenseManager.keys.SyncRoot;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				return licenseKey;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}
		}
		set
		{
			object syncRoot = LicenseManager.keys.SyncRoot;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				// An ordinally equal value returns early without calling KeyCheckUtils.
				if (string.Equals(licenseKey, value, StringComparison.Ordinal))
				{
					return;
				}
				// The raw value is stored and returned by the getter; only the copy passed on is
				// normalized.
				licenseKey = value;
				if (value != null)
				{
					// Trims '=' from the ends, then whitespace, then removes inner spaces. For "
					// AB CD== " the first trim sees spaces at both ends and removes nothing, and
					// the result is "ABCD==". A value made only of '=' and spaces becomes empty
					// and is handled like null.
					value = value.Trim('=').Trim().Replace(" ", "");
					if (string.IsNullOrEmpty(value))
					{
						value = null;
					}
				}
				if (value != null)
				{
					KeyCheckUtils.Add("", value);
				}
				else
				{
					KeyCheckUtils.ehz("");
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}
		}
	}

	public static ICollection<string> RegisteredKeys => keys;
}
