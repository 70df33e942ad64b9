using System.Collections.Generic;

/// <summary>
/// Dictionary lookups that give an optional value instead of a flag and an out parameter.
/// </summary>
internal static class CollectionUtil
{
    public static Optional<TValue> TryGetValue<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key)
        => dictionary.TryGetValue(key, out TValue value) ? new Optional<TValue>(value) : Optional<TValue>.None;

    public static Optional<TValue> GetOptional<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key) => TryGetValue(dictionary, key);

    public static Optional<TValue> GetValueOrNone<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key) => TryGetValue(dictionary, key);

    public static Optional<TValue> joc<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key) => TryGetValue(dictionary, key);
}
