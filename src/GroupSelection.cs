/*
 * Pairs a named group with an on/off flag as a value type whose equality and hash cover both
 * fields.
 */
using System;
using System.Collections.Generic;

internal struct GroupSelection : IEquatable<GroupSelection>
{
	[SensitiveData]
	public NamedGroup2 Group;

	[SensitiveData]
	public bool IsEnabled;

	public GroupSelection(NamedGroup2 group, bool isEnabled)
	{
		Group = group;
		IsEnabled = isEnabled;
	}

	public bool Equals(GroupSelection other)
	{
		if (EqualityComparer<NamedGroup2>.Default.Equals(Group, other.Group))
		{
			return IsEnabled == other.IsEnabled;
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is GroupSelection)
		{
			return Equals((GroupSelection)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		// The hash is the group code times 397, XORed with the flag's hash, so two selections of
		// one group differ only in the flag's part.
		return ((ushort)Group * 397) ^ IsEnabled.GetHashCode();
	}
}
