/*
 * Carries a non-negative int plus a flag that tells whether it was set. A default instance has
 * HasValue false and Value 0.
 */
using System;

/// <summary>
/// Non-negative integer value that may be missing.
/// </summary>
internal struct OptionalInt : IEquatable<OptionalInt> {

    public OptionalInt(int value) {
        this = default;
        // Negative values are rejected, so -1 cannot be stored, while zero is allowed.
        if(value < 0) throw new ArgumentException("value");
        Value = value;
        HasValue = true;
    }

    public bool HasValue {
        get; private set;
    }

    public int Value {
        get; private set;
    }

    /// <summary>
    /// Returns Value without checking HasValue, so a missing value converts to 0. Call
    /// ThrowIfNoValue first when the difference matters.
    /// </summary>
    public static implicit operator int(OptionalInt @this) => @this.Value;

    public bool Equals(OptionalInt other) => Value == other.Value;

    public override bool Equals(object obj) {
        if(obj == null) return false;
        if(obj is OptionalInt) return Equals((OptionalInt)obj);
        return false;
    }

    public override int GetHashCode() => Value;

    public void ThrowIfNoValue() {
        if(!HasValue) ExceptionHelper2.ThrowInvalidObject<OptionalInt>();
    }

    public static bool operator ==(OptionalInt left, OptionalInt right) => left.Equals(right);

    public static bool operator !=(OptionalInt left, OptionalInt right) => !left.Equals(right);

    public override string ToString() => StringFormatter.Format("Value: {0}", Value);
}
