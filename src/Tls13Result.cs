/*
 * A struct that holds either a value or a Tls13Error, chosen by _hasError. Value and Error throw
 * InvalidOperationException when the other case is held, and Match and Switch call only the
 * callback for the case present. Implicit operators convert from an error, from a value and to and
 * from Either, so methods can return either case directly. A default instance has _hasError false,
 * so it counts as holding default(T).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

[DebuggerStepThrough]
internal struct Tls13Result<T> : IEquatable<Tls13Result<T>>
{
    private const string ErrorFormat = "Error - {0}";
    private const string ValueFormat = "Value - {0}";
    private const string NoValueMessage = "Tls13Result does not have value.";
    private const string NoErrorMessage = "Tls13Result does not have error.";

    [SensitiveData]
    private T _value;

    [SensitiveData]
    private Tls13Error _error;

    [SensitiveData]
    private bool _hasError;

    public Tls13Result(Tls13Error error)
    {
        // Clearing the whole struct first means the field not set below, _value or _error, starts
        // at its default.
        this = default(Tls13Result<T>);
        // Null is rejected, so HasError always means a non-null _error.
        if (error == null)
        {
            throw new ArgumentNullException("error");
        }

        _error = error;
        _hasError = true;
    }

    public Tls13Result(T value)
    {
        this = default(Tls13Result<T>);
        _value = value;
        _hasError = false;
    }

    public T Value
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            if (!HasValue)
            {
                throw new InvalidOperationException(NoValueMessage);
            }

            return _value;
        }
    }

    public Tls13Error Error
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            if (!HasError)
            {
                throw new InvalidOperationException(NoErrorMessage);
            }

            return _error;
        }
    }

    public bool HasError
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _hasError;
    }

    public bool HasValue => !_hasError;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TResult Match<TResult>(Callback<Tls13Error, TResult> onError, Callback<T, TResult> onValue)
    {
        if (!HasError)
        {
            return onValue(Value);
        }

        return onError(Error);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Switch(Action<Tls13Error> onError, Action<T> onValue)
    {
        if (HasError)
        {
            onError(Error);
            return;
        }

        onValue(Value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Tls13Result<T>(Tls13Error error) => new Tls13Result<T>(error);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Tls13Result<T>(T result) => new Tls13Result<T>(result);

    public static implicit operator Tls13Result<T>(Either<Tls13Error, T> either)
    {
        if (either == (Tls13Error)null)
        {
            throw new ArgumentNullException("either");
        }

        // Each side of the Either maps to the matching constructor, so an error stays an error and
        // a value stays a value.
        return either.Match<Tls13Result<T>>(
            error => new Tls13Result<T>(error),
            value => new Tls13Result<T>(value));
    }

    public static implicit operator Either<Tls13Error, T>(Tls13Result<T> tls13Result)
    {
        return tls13Result.Match<Either<Tls13Error, T>>(
            error => new Either<Tls13Error, T>(error),
            value => (Either<Tls13Error, T>)value);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Boxed results of another T, or other types, are never equal.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((Tls13Result<T>)obj);
    }

    /// <summary>
    /// Both sides' states are checked first, so a value compared with an error is never equal.
    /// An error with a default value compares by error.
    /// </summary>
    public bool Equals(Tls13Result<T> other)
    {
        if (HasError != other.HasError)
        {
            return false;
        }

        // The states already match here, so no value on the other side means both hold errors.
        if (!other.HasValue)
        {
            return object.Equals(_error, other._error);
        }

        return EqualityComparer<T>.Default.Equals(_value, other._value);
    }

    /// <summary>
    /// For an error result _value is default(T), and for a value result _error is null and adds 0.
    /// </summary>
    public override int GetHashCode() =>
        EqualityComparer<T>.Default.GetHashCode(_value) * 397 ^ (_error != null ? _error.GetHashCode() : 0);

    /// <summary>
    /// object.Equals boxes both sides and ends in Equals(object), which checks the exact type
    /// first.
    /// </summary>
    public static bool operator ==(Tls13Result<T> left, Tls13Result<T> right) => object.Equals(left, right);

    public static bool operator !=(Tls13Result<T> left, Tls13Result<T> right) => !object.Equals(left, right);

    public override string ToString()
    {
        // Prints "Error - " followed by the error, or "Value - " followed by the value.
        return Match<string>(
            error => StringFormatter.Format(ErrorFormat, error),
            value => StringFormatter.Format(ValueFormat, (object)value));
    }
}
