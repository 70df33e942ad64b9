/*
 * Describes one of two binding kinds, each with a text prefix and its ASCII bytes, with a shared
 * instance per kind that FromType hands out. The constructor rejects types outside the TlsUnique
 * to TlsServerEndPoint range, and the private lookups reject anything that is neither kind, so
 * every instance holds a prefix. Equality and hashing use the type and prefix.
 */
using System;

internal sealed class SessionKey : IEquatable<SessionKey>
{
	private const string TlsUniquePrefix = "tls-unique:";
	private const string TlsServerEndPointPrefix = "tls-server-end-point:";

	/// <summary>
	/// These byte fields must stay declared above the shared instances: static initializers run in
	/// text order, and the instances read these arrays while being built, so moving them below
	/// would leave PrefixBytes null.
	/// </summary>
	private static readonly byte[] s_tlsUniquePrefixBytes = TextEncodings.Ascii.GetBytes(TlsUniquePrefix);
	private static readonly byte[] s_tlsServerEndPointPrefixBytes = TextEncodings.Ascii.GetBytes(TlsServerEndPointPrefix);
	private static readonly SessionKey s_tlsUnique = new SessionKey(ClientRole.TlsUnique);
	private static readonly SessionKey s_tlsServerEndPoint = new SessionKey(ClientRole.TlsServerEndPoint);

	public SessionKey(ClientRole type)
	{
		if (type < ClientRole.TlsUnique || type > ClientRole.TlsServerEndPoint)
			throw new ArgumentException("type");

		BindingType = type;
		UniquePrefix = GetUniquePrefix(type);
		PrefixBytes = GetPrefixBytes(type);
	}

	public ClientRole BindingType { get; private set; }

	public string UniquePrefix { get; private set; }

	/// <summary>
	/// Returns the shared static array itself, so writing into it would change the prefix for every
	/// key of that type.
	/// </summary>
	internal byte[] PrefixBytes { get; private set; }

	public bool Equals(SessionKey other)
	{
		if (other == null)
			return false;

		if (ReferenceEquals(this, other))
			return true;

		if (BindingType == other.BindingType)
			return UniquePrefix == other.UniquePrefix;

		return false;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;

		if (ReferenceEquals(this, obj))
			return true;

		if (obj is SessionKey)
			return Equals((SessionKey)obj);

		return false;
	}

	public override int GetHashCode()
	{
		return ((int)BindingType * 397) ^ UniquePrefix.GetHashCode();
	}

	public override string ToString()
	{
		return StringFormatter.Format("Type: {0}, UniquePrefix: {1}", BindingType, UniquePrefix);
	}

	public static SessionKey TlsUnique
	{
		get { return s_tlsUnique; }
	}

	public static SessionKey TlsServerEndPoint
	{
		get { return s_tlsServerEndPoint; }
	}

	internal static SessionKey FromType(ClientRole type)
	{
		switch (type)
		{
			case ClientRole.TlsUnique:
				return TlsUnique;

			case ClientRole.TlsServerEndPoint:
				return TlsServerEndPoint;

			// Any type other than the two makes the constructor throw ArgumentException, so this
			// branch never returns a key.
			default:
				return new SessionKey(type);
		}
	}

	private static byte[] GetPrefixBytes(ClientRole bindingType)
	{
		switch (bindingType)
		{
			case ClientRole.TlsUnique:
				return s_tlsUniquePrefixBytes;

			case ClientRole.TlsServerEndPoint:
				return s_tlsServerEndPointPrefixBytes;

			default:
				throw new ArgumentException("bindingType");
		}
	}

	private static string GetUniquePrefix(ClientRole type)
	{
		switch (type)
		{
			case ClientRole.TlsUnique:
				return TlsUniquePrefix;

			case ClientRole.TlsServerEndPoint:
				return TlsServerEndPointPrefix;

			default:
				throw new ArgumentException("type");
		}
	}
}
