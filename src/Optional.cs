/*
 * Holds a value and a flag saying whether it is present; the default struct has the flag false, so
 * every uninitialized instance counts as missing. Only the constructor sets the flag, and the
 * implicit conversion from T goes through it. Value access, matching, mapping and equality all
 * branch on that flag. Many members only forward to GetValue, Match, Filter or Equals and give the
 * same results.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A value that may be missing; the default instance holds no value.
/// </summary>
internal readonly struct Optional<T> : IEquatable<Optional<T>>
{
    /// <summary>
    /// Empty, qfw and Zero are built the same way and compare equal to this one, since all are
    /// default.
    /// </summary>
    public static readonly Optional<T> None = default;

    public static readonly Optional<T> Empty = default;

    public static readonly Optional<T> qfw = default;

    public static readonly Optional<T> Zero = default;

    private readonly T _value;
    private readonly bool _hasValue;

    /// <summary>
    /// A null value still gives a present optional here, and so does the implicit conversion below;
    /// use OptionalFactory.Of to map null to missing.
    /// </summary>
    public Optional(T value)
    {
        _value = value;
        _hasValue = true;
    }

    public bool HasValue => _hasValue;

    public bool qfv => _hasValue;

    public bool qfu => _hasValue;

    public bool IsNone => !_hasValue;

    public bool IsEmpty => !_hasValue;

    public bool IsSome => _hasValue;

    public bool IsPresent => _hasValue;

    public T Value => GetValue();

    /// <summary>
    /// Gives the value; a missing value throws.
    /// </summary>
    public T GetValue()
    {
        if (!_hasValue) throw new InvalidOperationException("The optional value is missing.");
        return _value;
    }

    public T jsp() => GetValue();

    public T Unwrap() => GetValue();

    /// <summary>
    /// Gives the value; a missing value throws, naming the reason.
    /// </summary>
    public T GetValueOrThrow(MissingValueReason reason)
    {
        if (!_hasValue) throw new InvalidOperationException(StringFormatter.Format("The optional value is missing ({0}).", reason));
        return _value;
    }

    public bool TryGetValue(out T value)
    {
        // When missing, _value was never assigned, so the out value is default(T), for example 0
        // for int.
        value = _value;
        return _hasValue;
    }

    /// <summary>
    /// There is no presence check: a missing optional gives default(T), the same as a present
    /// default(T).
    /// </summary>
    public T GetValueOrDefault() => _value;

    public T GetValueOrDefault(T defaultValue) => _hasValue ? _value : defaultValue;

    public T GetOrDefault(T defaultValue) => _hasValue ? _value : defaultValue;

    public T ValueOr(T defaultValue) => _hasValue ? _value : defaultValue;

    public T jst(T defaultValue) => _hasValue ? _value : defaultValue;

    /// <summary>
    /// Gives this instance when it holds a value, else the alternative.
    /// </summary>
    public Optional<T> Or(Optional<T> alternative) => _hasValue ? this : alternative;

    public TResult Match<TResult>(Func<T, TResult> some, Func<TResult> none) => _hasValue ? some(_value) : none();

    public void Match(Action<T> some, Action none)
    {
        if (_hasValue) some(_value);
        else none();
    }

    public TResult jsu<TResult>(Func<T, TResult> some, Func<TResult> none) => Match(some, none);

    public void jsv(Action<T> some, Action none) => Match(some, none);

    public TResult MapOr<TResult>(Func<T, TResult> mapper, Func<TResult> none) => Match(mapper, none);

    /// <summary>
    /// The mapper runs only when a value is present, and its result is wrapped even if null, so
    /// mapping to null gives a present optional.
    /// </summary>
    public Optional<TResult> Map<TResult>(Func<T, TResult> mapper) => _hasValue ? new Optional<TResult>(mapper(_value)) : Optional<TResult>.None;

    public Optional<TResult> Select<TResult>(Func<T, TResult> selector) => Map(selector);

    public Optional<TResult> Bind<TResult>(Func<T, Optional<TResult>> binder) => _hasValue ? binder(_value) : Optional<TResult>.None;

    /// <summary>
    /// The &amp;&amp; stops before calling the predicate on a missing optional; a false predicate
    /// turns a present value into None.
    /// </summary>
    public Optional<T> Filter(Func<T, bool> predicate) => _hasValue && predicate(_value) ? this : None;

    public Optional<T> Where(Func<T, bool> predicate) => Filter(predicate);

    public static implicit operator Optional<T>(T value) => new Optional<T>(value);

    public bool Equals(Optional<T> other)
    {
        // Two missing optionals are equal whatever they store; a present and a missing one never
        // are, and two present ones compare with the default comparer, so present 5 equals present
        // 5.
        if (_hasValue != other._hasValue) return false;
        return !_hasValue || EqualityComparer<T>.Default.Equals(_value, other._value);
    }

    public bool jsw(Optional<T> other) => Equals(other);

    public bool Matches(Optional<T> other) => Equals(other);

    /// <summary>
    /// Compares the values themselves rather than the references holding them.
    /// </summary>
    public bool ValueEquals(Optional<T> other) => Equals(other);

    public override bool Equals(object obj) => obj is Optional<T> other && Equals(other);

    /// <summary>
    /// A missing optional hashes to 0, which keeps hashes in line with the rule that all missing
    /// instances are equal.
    /// </summary>
    public override int GetHashCode() => _hasValue ? EqualityComparer<T>.Default.GetHashCode(_value) : 0;

    public static bool operator ==(Optional<T> left, Optional<T> right) => left.Equals(right);

    public static bool operator !=(Optional<T> left, Optional<T> right) => !left.Equals(right);

    public override string ToString() => _hasValue ? Convert.ToString(_value) : "None";
}
