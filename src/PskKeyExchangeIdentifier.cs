using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#region class PskKeyExchangeIdentifier

/// <summary>
/// Provides information about the possible PSK exchange mode, which can be sent in ClientHello.
/// </summary>
/// <threadsafety static="true" instance="false" />
public sealed class PskKeyExchangeIdentifier : IEquatable<PskKeyExchangeIdentifier>
{
	#region ctors

	/// <summary>
	/// Initializes a new instance of the <see cref="PskKeyExchangeIdentifier"/> class.
	/// </summary>
	/// <param name="name">The name.</param>
	public PskKeyExchangeIdentifier(string name) : this(name, TlsHelpers.ParsePskKeyExchangeMode(name))
	{
	}

	/// <summary>
	/// Both constructors funnel through here, so a name that does not parse to a mode is rejected
	/// with an ArgumentException before any field is set.
	/// </summary>
	internal PskKeyExchangeIdentifier(string name, Optional<PskKeyExchangeMode> mode)
	{
		if (mode.IsEmpty)
			throw new ArgumentException("name");

		Name = name;
		KeyExchangeMode = mode.GetValue();
	}
	#endregion

	#region Standard PSK modes

	/// <summary>
	/// The two standard modes are built once with a known mode, bypassing name parsing, and handed
	/// out as shared instances.
	/// </summary>
	private static readonly PskKeyExchangeIdentifier psk_ke = new ("psk_ke", new Optional<PskKeyExchangeMode>(PskKeyExchangeMode.psk_ke));
	private static readonly PskKeyExchangeIdentifier psk_dhe_ke = new ("psk_dhe_ke", new Optional<PskKeyExchangeMode>(PskKeyExchangeMode.psk_dhe_ke));

	/// <summary>
	/// PSK-only key establishment. In this mode, the server MUST NOT supply a `key_share` value.
	/// </summary>
	/// <value>The shared instance of <see cref="PskKeyExchangeIdentifier"/>.</value>
	public static PskKeyExchangeIdentifier PskKe
	{
		get { return psk_ke; }
	}

	/// <summary>
	/// PSK with (EC)DHE key establishment. In this mode, the client and server MUST supply `key_share` values.
	/// </summary>
	/// <value>The shared instance of <see cref="PskKeyExchangeIdentifier"/>.</value>
	public static PskKeyExchangeIdentifier PskDheKe
	{
		get { return psk_dhe_ke; }
	}

	#endregion

	#region Properties


	/// <summary>
	/// Gets the name of the PSK key exchange mode.
	/// </summary>
	/// <value>
	/// The name of the PSK key exchange mode.
	/// </value>
	public string Name { get; private set; }

	/// <summary>
	/// The mode is fixed at construction from the parsed name, so it always agrees with Name.
	/// </summary>
	internal PskKeyExchangeMode KeyExchangeMode { get; private set; }

	#endregion

	#region Equals, Object overrides

	/// <summary>
	/// Determines whether the specified <see cref="PskKeyExchangeIdentifier" />, is equal to this instance.
	/// </summary>
	/// <param name="other">The <see cref="PskKeyExchangeIdentifier" /> to compare with this instance.</param>
	/// <returns>
	/// <c>true</c> if the specified <see cref="PskKeyExchangeIdentifier" /> is equal to this instance; otherwise, <c>false</c>.
	/// </returns>
	public bool Equals(PskKeyExchangeIdentifier other)
	{
		if (other is null)
			return false;
		if (ReferenceEquals(this, other))
			return true;

		// Equality goes by name only, ignoring case, so "PSK_KE" equals the shared PskKe instance
		// even though it is a separate object.
		return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Determines whether the specified <see cref="T:System.Object" />, is equal to this instance.
	/// </summary>
	/// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
	/// <returns>
	/// <c>true</c> if the specified <see cref="T:System.Object" /> is equal to this instance; otherwise, <c>false</c>.
	/// </returns>
	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;
		if (ReferenceEquals(this, obj))
			return true;
		// An exact type check; since the class is sealed it only excludes objects of other types.
		if (obj.GetType() != GetType())
			return false;
		return Equals((PskKeyExchangeIdentifier)obj);
	}

	/// <summary>
	/// Returns a hash code for this instance.
	/// </summary>
	/// <returns>
	/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
	/// </returns>
	public override int GetHashCode()
	{
		// Kept in step with Equals: the hash uses the same case-insensitive comparer, so names
		// differing only in case hash alike.
		if (Name is null)
			return 0;

		return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
	}

	/// <summary>
	/// Returns a <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
	/// </summary>
	/// <returns>
	/// A <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
	/// </returns>
	public override string ToString() => string.Format("Name: {0}", Name);

	#endregion

	internal PskKeyExchangeMode GetKeyExchangeMode() => KeyExchangeMode;
}

#endregion // class PskKeyExchangeIdentifier
