using System;

/// <summary>
/// Static helpers over optional values.
/// </summary>
internal static class MaybeExtensions
{
    public static Optional<TResult> Map<T, TResult>(Optional<T> source, Func<T, TResult> mapper) => source.Map(mapper);

    public static Optional<TResult> Select<T, TResult>(Optional<T> source, Func<T, TResult> selector) => source.Map(selector);

    public static Optional<TResult> Transform<T, TResult>(Optional<T> source, Func<T, TResult> mapper) => source.Map(mapper);

    public static Optional<T> Flatten<T>(this Optional<Optional<T>> source) => source.HasValue ? source.GetValue() : Optional<T>.None;

    /// <summary>
    /// Binds the value to a second optional and combines both when both are present.
    /// </summary>
    public static Optional<TResult> Bind<T, TOther, TResult>(Optional<T> source, Converter2<T, Optional<TOther>> binder, Func<T, TOther, TResult> combiner)
    {
        if (!source.HasValue) return Optional<TResult>.None;
        T value = source.GetValue();
        Optional<TOther> other = binder(value);
        if (!other.HasValue) return Optional<TResult>.None;
        return new Optional<TResult>(combiner(value, other.GetValue()));
    }
}
