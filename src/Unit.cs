using System;

/// <summary>
/// The functional unit value: the single result of an operation that returns nothing.
/// </summary>
internal struct Unit : IEquatable<Unit>
{
    public static readonly Unit Default = default;

    public static readonly Unit Value = default;

    public static readonly Unit fir = default;

    public bool Equals(Unit other) => true;

    public override bool Equals(object obj) => obj is Unit;

    public override int GetHashCode() => 0;

    public override string ToString() => "()";
}
