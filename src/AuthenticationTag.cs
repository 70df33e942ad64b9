using System;
using System.Diagnostics;

/// <summary>
/// The tag length must equal the given sequence value, otherwise construction throws.
/// </summary>
internal struct AuthenticationTag : IEquatable<AuthenticationTag>
{
	public AuthenticationTag(ByteSegment<byte> tag, RecordSequence length)
	{
		int tagLength = tag.ylo;
		int expectedLength = length.Value;
		bool flag = tagLength != expectedLength;
		if (flag)
		{
			throw new ArgumentException("value");
		}
		// The stored segment is produced by ofz, not the argument as passed in.
		this.tag = tag.ofz();
		this.sequence = length;
		this.isSet = true;
	}

	/// <summary>
	/// Takes its expected length from the data itself, so this overload cannot fail the length
	/// check.
	/// </summary>
	public AuthenticationTag(ByteSegment<byte> data)
		: this(data, new RecordSequence(data.ylo))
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

	public RecordSequence Sequence
	{
		get
		{
			return this.sequence;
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
		return this.tag.Equals(other.tag) && this.sequence.Equals(other.sequence);
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		return !flag && obj is AuthenticationTag && this.Equals((AuthenticationTag)obj);
	}

	public override int GetHashCode()
	{
		// Multiplying by 397 before the XOR keeps swapped tag and sequence hashes from cancelling
		// out.
		return this.tag.GetHashCode() * 397 ^ this.sequence.GetHashCode();
	}

	[SensitiveData]
	private ByteSegment<byte> tag;

	[SensitiveData]
	private readonly RecordSequence sequence;

	[SensitiveData]
	private bool isSet;
}
