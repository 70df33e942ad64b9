using System;

/// <summary>
/// Creates optional values.
/// </summary>
internal static class OptionalFactory
{
    public static Optional<T> Some<T>(T value) => new Optional<T>(value);

    public static Optional<T> None<T>() => Optional<T>.None;

    public static Optional<T> ons<T>() => Optional<T>.None;

    /// <summary>
    /// A null reference gives an empty optional.
    /// </summary>
    public static Optional<T> Of<T>(T value) => value == null ? Optional<T>.None : new Optional<T>(value);
}
