/*
 * Immutable arbitrary-precision integer over BigInteger. Byte input is read as an unsigned
 * big-endian magnitude, so negative values arise only from arithmetic or negation. Byte output
 * gives the magnitude alone and drops the sign.
 */
using System;
using System.Numerics;

/// <summary>
/// Arbitrary-precision integer over <see cref="BigInteger"/>. Byte arrays are unsigned big-endian;
/// ToString gives upper-case hexadecimal without leading zeros.
/// </summary>
internal readonly struct BigNumber : IEquatable<BigNumber>, IComparable<BigNumber>
{
	/// <summary>
	/// The only state; nothing changes it after construction.
	/// </summary>
	private readonly BigInteger _value;

	private BigNumber(BigInteger value)
	{
		_value = value;
	}

	public static BigNumber FromByteArray(byte[] bigEndian)
	{
		if (bigEndian == null)
			throw new ArgumentNullException(nameof(bigEndian));
		// Unsigned big-endian read: {0xFF} gives 255 rather than -1, and {0x01, 0x00} gives 256.
		return new BigNumber(new BigInteger(bigEndian, true, true));
	}

	/// <summary>
	/// True when the value is negative.
	/// </summary>
	public bool qao => _value.Sign < 0;

	/// <summary>
	/// Magnitude as unsigned bytes, big-endian unless littleEndian is set.
	/// </summary>
	public byte[] ToByteArray(bool littleEndian) => BigInteger.Abs(_value).ToByteArray(true, !littleEndian);

	/// <summary>
	/// Same magnitude bytes as ToByteArray, so -5 and 5 both give {0x05}.
	/// </summary>
	public byte[] pok(bool littleEndian) => ToByteArray(littleEndian);

	/// <summary>
	/// The negated value.
	/// </summary>
	public BigNumber pno() => new BigNumber(-_value);

	/// <summary>
	/// Truncating division with remainder.
	/// </summary>
	public static void pnt(BigNumber dividend, BigNumber divisor, out BigNumber quotient, out BigNumber remainder)
	{
		// DivRem truncates toward zero and the remainder takes the dividend's sign: -7 by 2 gives
		// quotient -3 and remainder -1; a zero divisor throws DivideByZeroException.
		BigInteger q = BigInteger.DivRem(dividend._value, divisor._value, out BigInteger r);
		quotient = new BigNumber(q);
		remainder = new BigNumber(r);
	}

	public static implicit operator BigNumber(int value) => new BigNumber(value);

	public static implicit operator BigNumber(long value) => new BigNumber(value);

	public static BigNumber operator +(BigNumber a, BigNumber b) => new BigNumber(a._value + b._value);

	public static BigNumber operator -(BigNumber a, BigNumber b) => new BigNumber(a._value - b._value);

	public static BigNumber operator *(BigNumber a, BigNumber b) => new BigNumber(a._value * b._value);

	public static BigNumber operator /(BigNumber a, BigNumber b) => new BigNumber(a._value / b._value);

	public static BigNumber operator %(BigNumber a, BigNumber b) => new BigNumber(a._value % b._value);

	public static bool operator ==(BigNumber a, BigNumber b) => a._value == b._value;

	public static bool operator !=(BigNumber a, BigNumber b) => a._value != b._value;

	public static bool operator <(BigNumber a, BigNumber b) => a._value < b._value;

	public static bool operator >(BigNumber a, BigNumber b) => a._value > b._value;

	public static bool operator <=(BigNumber a, BigNumber b) => a._value <= b._value;

	public static bool operator >=(BigNumber a, BigNumber b) => a._value >= b._value;

	public bool Equals(BigNumber other) => _value == other._value;

	public override bool Equals(object obj) => obj is BigNumber other && Equals(other);

	public override int GetHashCode() => _value.GetHashCode();

	public int CompareTo(BigNumber other) => _value.CompareTo(other._value);

	public override string ToString()
	{
		// Hex formatting of a positive BigInteger can add a leading 0 to keep the top bit clear
		// (255 gives "0FF"), so zeros are trimmed; zero trims to nothing and is restored as "0"
		// below, and -255 ends up as "-FF".
		string hex = BigInteger.Abs(_value).ToString("X").TrimStart('0');
		if (hex.Length == 0)
			hex = "0";
		return _value.Sign < 0 ? "-" + hex : hex;
	}
}
