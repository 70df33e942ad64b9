/*
 * Holds exactly one of two values, chosen by which constructor ran; _isLeft records the side and
 * the other field stays at its default. Left and Right throw InvalidOperationException when asked
 * for the absent side, while Match calls only the delegate for the held side, so callers can
 * branch without checking IsLeft first.
 */
using System;

/// <summary>
/// Holds either a left value (usually the failure) or a right value (the result).
/// </summary>
internal sealed class Either<TLeft, TRight>
{
    private readonly TLeft _left;
    private readonly TRight _right;
    /// <summary>
    /// Fixed at construction; every accessor, Match, GetHashCode and ToString read it to pick the
    /// field that holds the value.
    /// </summary>
    private readonly bool _isLeft;

    public Either(TLeft left)
    {
        _left = left;
        _isLeft = true;
    }

    public Either(TRight right)
    {
        _right = right;
        _isLeft = false;
    }

    public bool IsLeft => _isLeft;

    public bool IsRight => !_isLeft;

    public TLeft Left
    {
        get
        {
            if (!_isLeft) throw new InvalidOperationException("The value holds no left side.");
            return _left;
        }
    }

    public TRight Right
    {
        get
        {
            if (_isLeft) throw new InvalidOperationException("The value holds no right side.");
            return _right;
        }
    }

    public TResult Match<TResult>(Func<TLeft, TResult> onLeft, Func<TRight, TResult> onRight) => _isLeft ? onLeft(_left) : onRight(_right);

    public void Match(Action<TLeft> onLeft, Action<TRight> onRight)
    {
        if (_isLeft) onLeft(_left);
        else onRight(_right);
    }

    /// <summary>
    /// A null value converts to a null reference, so null never stands as a side.
    /// </summary>
    public static implicit operator Either<TLeft, TRight>(TLeft left) => left == null ? null : new Either<TLeft, TRight>(left);

    public static implicit operator Either<TLeft, TRight>(TRight right) => right == null ? null : new Either<TLeft, TRight>(right);

    /// <summary>
    /// Equality is by reference: two instances built from the same left value compare unequal, and
    /// only the same object is equal to itself.
    /// </summary>
    public static bool operator ==(Either<TLeft, TRight> a, Either<TLeft, TRight> b) => ReferenceEquals(a, b);

    public static bool operator !=(Either<TLeft, TRight> a, Either<TLeft, TRight> b) => !ReferenceEquals(a, b);

    public override bool Equals(object obj) => ReferenceEquals(this, obj);

    public override int GetHashCode() => _isLeft ? (_left?.GetHashCode() ?? 0) : (_right?.GetHashCode() ?? 0);

    public override string ToString() => _isLeft ? "Left(" + _left + ")" : "Right(" + _right + ")";
}
