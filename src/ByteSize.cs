/*
 * Wraps a byte count that the constructor requires to be positive, with value equality and an
 * implicit conversion to int.
 */
using System;

/// <summary>
/// Positive size in bytes.
/// </summary>
internal struct ByteSize : IEquatable<ByteSize> {

    public ByteSize(int sizeInBytes) {
        // Clears the struct first so the auto-property can be assigned. A default ByteSize
        // bypasses this constructor and has Bytes of 0, so the positive rule holds only for
        // constructed values.
        this = default;
        if(sizeInBytes <= 0) throw new ArgumentOutOfRangeException(nameof(sizeInBytes));
        Bytes = sizeInBytes;
    }

    public int Bytes {
        get; private set;
    }

    public static implicit operator int(ByteSize @this) => @this.Bytes;

    public bool Equals(ByteSize other) => Bytes == other.Bytes;

    public override bool Equals(object obj) {
        if(obj == null) return false;
        if(obj is ByteSize) return Equals((ByteSize)obj);
        return false;
    }

    public override int GetHashCode() => Bytes;

    public static bool operator ==(ByteSize left, ByteSize right) => left.Equals(right);

    public static bool operator !=(ByteSize left, ByteSize right) => !left.Equals(right);
}
