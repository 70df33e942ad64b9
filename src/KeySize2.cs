/*
 * Holds a positive key size in bits, with a flag that tells whether one was set. An unset size
 * reports -1 for both bits and bytes, and also through the int conversion.
 */
using System;

/// <summary>
/// Key size in bits, -1 when not set.
/// </summary>
internal struct KeySize2 : IEquatable<KeySize2> {
    [SensitiveData]
    private int _keySizeInBits;

    public KeySize2(int keySizeInBits) {
        // A default KeySize2 skips this constructor, so HasKeySize is false and the getters return
        // -1.
        this = default;
        if(keySizeInBits <= 0) throw new ArgumentOutOfRangeException(nameof(keySizeInBits));
        _keySizeInBits = keySizeInBits;
        HasKeySize = true;
    }

    public bool HasKeySize {
        get; private set;
    }

    public int KeySizeInBits {
        get {
            if(!HasKeySize) return -1;
            return _keySizeInBits;
        }
    }

    public int KeySizeInBytes {
        get {
            if(!HasKeySize) return -1;
            // Integer division truncates: 2048 bits gives 256 bytes, and 521 bits gives 65.
            return _keySizeInBits / 8;
        }
    }

    /// <summary>
    /// Compares the reported bit counts, so two unset sizes are equal because both report -1.
    /// </summary>
    public bool Equals(KeySize2 other) => KeySizeInBits == other.KeySizeInBits;

    public override bool Equals(object obj) {
        if(obj == null) return false;
        if(obj is KeySize2) return Equals((KeySize2)obj);
        return false;
    }

    public override int GetHashCode() => KeySizeInBits;

    public static bool operator ==(KeySize2 left, KeySize2 right) => left.Equals(right);

    public static bool operator !=(KeySize2 left, KeySize2 right) => !left.Equals(right);

    public static implicit operator int(KeySize2 @this) => @this.KeySizeInBits;
}
