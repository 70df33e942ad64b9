/*
 * Stores a 24-bit unsigned value as three bytes, least significant first, with Pack = 1 keeping
 * the struct three bytes wide. It converts implicitly to int and from ushort, explicitly from int,
 * and compares byte by byte.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct UInt24 : IEquatable<UInt24>
{
  [SensitiveData]
  private byte low;
  [SensitiveData]
  private byte middle;
  [SensitiveData]
  private byte high;

  public UInt24(byte low, byte middle, byte high)
  {
    this.low = low;
    this.middle = middle;
    this.high = high;
  }

  /// <summary>
  /// Reassembles a value in 0..16777215; low 0x01, middle 0x02 and high 0x03 give 0x030201.
  /// </summary>
  public static implicit operator int(UInt24 uint24Value) => (int) uint24Value.low | (int) uint24Value.middle << 8 | (int) uint24Value.High << 16;

  /// <summary>
  /// Keeps only the low 24 bits: 0x01020304 becomes high 0x02, middle 0x03 and low 0x04, and -1
  /// becomes 16777215.
  /// </summary>
  public static explicit operator UInt24(int val) => new UInt24((byte) val, (byte) (val >> 8), (byte) (val >> 16));

  public static implicit operator UInt24(ushort val) => new UInt24((byte) val, (byte) ((uint) val >> 8), (byte) 0);

  public byte Low => this.low;

  public byte Middle => this.middle;

  public byte High => this.high;

  public bool Equals(UInt24 other)
  {
    if (this.low != other.low || this.middle != other.middle)
      return false;
    return this.high == other.high;
  }

  public override bool Equals(object obj) => obj != null && obj is UInt24 other && this.Equals(other);

  public override int GetHashCode() => (this.low.GetHashCode() * 397 ^ this.middle.GetHashCode()) * 397 ^ this.high.GetHashCode();

  public override string ToString() => StringFormatter.FormatInvariant("Uint24: {0}", (object) (int) this);
}
