/*
 * Helpers that pair a key with one value or many values in an OutputBatch, and that chain a
 * Tls13Result through a binder taking two extra arguments.
 */
using System;
using System.Collections.Generic;

internal static class DeferredExtensions
{
  public static OutputBatch<TKey, TValue> CreatePair<TValue, TKey>(
    TKey key,
    IEnumerable<TValue> values)
  {
    return new OutputBatch<TKey, TValue>(key, values);
  }

  public static OutputBatch<TKey, TValue> CreatePair<TValue, TKey>(
    TKey key,
    TValue value)
  {
    return new OutputBatch<TKey, TValue>(key, value);
  }

  public static Tls13Result<TResult> Bind<TSource, TFirst, TSecond, TResult>(
    this Tls13Result<TSource> result,
    Func<TSource, TFirst, TSecond, OutputBatch<TFirst, Tls13Result<TResult>>> binder,
    TFirst first,
    TSecond second)
  {
    // An error short-circuits: the binder is skipped and the error is copied into a result of the
    // new type.
    if (result.HasError)
      return new Tls13Result<TResult>(result.Error);
    OutputBatch<TFirst, Tls13Result<TResult>> batch = binder(result.Value, first, second);
    return batch.Current;
  }
}
