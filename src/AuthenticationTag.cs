/*
 * Pairs a tag segment with a TagLength and rejects construction when the segment's ylo differs
 * from that length. isSet marks instances built by a constructor, so default ones fail AssertSet
 * in DEBUG builds. Equality requires both the stored tag and the length to match.
 */
using System;
using System.Diagnostics;

/// <summary>
/// The tag length must equal the given length, otherwise construction throws.
/// </summary>
internal struct AuthenticationTag : IEquatable<AuthenticationTag>
{
	public AuthenticationTag(ByteSegment<byte> tag, TagLength length)
	{
		int tagLength = tag.ylo;
		int expectedLength = length.Value;
		bool flag = tagLength != expectedLength;
		if (flag)
		{
			throw new ArgumentException("value");
		}
		// The stored tag is whatever ofz returns for the argument, and Tag, Equals and the
		// implicit conversion all use that stored value.
		this.tag = tag.ofz();
		this.length = length;
		this.isSet = true;
	}

	/// <summary>
	/// The length comes from the same segment's ylo, so the length check in the main constructor
	/// compares ylo with itself.
	/// </summary>
	public AuthenticationTag(ByteSegment<byte> data)
		: this(data, new TagLength(data.ylo))
	{
	}

	public bool IsSet
	{
		get
		{
			return this.isSet;
		}
	}

	public ByteSegment<byte> Tag
	{
		get
		{
			return this.tag;
		}
	}

	public TagLength Length
	{
		get
		{
			return this.length;
		}
	}

	[Conditional("DEBUG")]
	public void AssertSet()
	{
		bool flag = !this.IsSet;
		if (flag)
		{
			ExceptionHelper2.ThrowInvalidObject<AuthenticationTag>();
		}
	}

	public static implicit operator ByteSegment<byte>(AuthenticationTag authTag)
	{
		return authTag.Tag;
	}

	public bool Equals(AuthenticationTag other)
	{
		return this.tag.Equals(other.tag) && this.length.Equals(other.length);
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		return !flag && obj is AuthenticationTag && this.Equals((AuthenticationTag)obj);
	}

	public override int GetHashCode()
	{
		// Multiplying by 397 before the XOR keeps swapped tag and length hashes from cancelling
		// out.
		return this.tag.GetHashCode() * 397 ^ this.length.GetHashCode();
	}

	[SensitiveData]
	private ByteSegment<byte> tag;

	[SensitiveData]
	private readonly TagLength length;

	[SensitiveData]
	private bool isSet;
}
