/*
 * Wraps a byte segment whose ylo must be exactly 5, and records that the constructor ran, so a
 * default instance fails AssertValid in DEBUG builds. It converts implicitly back to the segment,
 * and equality and hashing depend only on the wrapped segment.
 */
using System;
using System.Diagnostics;

internal struct AeadAdditionalData : IEquatable<AeadAdditionalData>
{
	public AeadAdditionalData(ByteSegment<byte> aeadAdditionalData)
	{
		int length = aeadAdditionalData.ylo;
		int num = 5;
		// Any other ylo, such as 4 or 6, throws before any field is set.
		bool flag = length != num;
		if (flag)
		{
			throw new ArgumentException("value");
		}
		this.data = aeadAdditionalData;
		this.isInitialized = true;
	}

	public bool IsInitialized
	{
		get
		{
			return this.isInitialized;
		}
	}

	public ByteSegment<byte> Value
	{
		get
		{
			return this.data;
		}
	}

	[Conditional("DEBUG")]
	public void AssertValid()
	{
		bool flag = !this.IsInitialized;
		if (flag)
		{
			ExceptionHelper2.ThrowInvalidObject<AeadAdditionalData>();
		}
	}

	public static implicit operator ByteSegment<byte>(AeadAdditionalData aeadAdditionalData)
	{
		return aeadAdditionalData.Value;
	}

	public bool Equals(AeadAdditionalData other)
	{
		return this.data.Equals(other.data);
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		return !flag && obj is AeadAdditionalData && this.Equals((AeadAdditionalData)obj);
	}

	public override int GetHashCode()
	{
		return this.data.GetHashCode() * 397;
	}

	[SensitiveData]
	private ByteSegment<byte> data;

	[SensitiveData]
	private bool isInitialized;
}
