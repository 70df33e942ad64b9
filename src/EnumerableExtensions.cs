/// <summary>
/// Provides LINQ-style sequence helpers, among them a pass-through Tap that runs an action on each
/// element as it is enumerated, which WithLog uses to write every element to a logger. Tap and
/// ForEach check arguments at the call and hand off to private core methods, while Cast and Select
/// are iterators themselves.
/// </summary>
internal static class EnumerableExtensions {
    public static System.Collections.Generic.IEnumerable<T> Cast<T>(this System.Collections.IEnumerable source) {
        // Being an iterator, this check and each cast run only once enumeration starts; an element
        // not convertible to T throws InvalidCastException when reached.
        if (source == null) throw new System.ArgumentNullException(nameof (source));
        foreach (object item in source)
            yield return (T) item;
    }

    public static System.Collections.Generic.IEnumerable<T> WithLog<T>(this System.Collections.Generic.IEnumerable<T> source, ILogger2 logWriter) {
        return source.WithLog(logWriter, string.Empty);
    }

    public static System.Collections.Generic.IEnumerable<T> WithLog<T>(this System.Collections.Generic.IEnumerable<T> source, ILogger2 logWriter, string prefix) {
        if (source == null) throw new System.ArgumentNullException(nameof (source));
        if (logWriter == null) throw new System.ArgumentNullException(nameof (logWriter));
        // A null element logs the prefix alone, since x?.ToString() gives null and concatenation
        // treats it as empty.
        if (prefix == null)
            prefix = string.Empty;
        // Nothing is logged until the result is enumerated, and each enumeration logs every
        // element again.
        return source.Tap<T>(x => logWriter.Write(Rebex.LogLevel.Info, typeof (EnumerableExtensions), -1, "LINQEXTENSIONS", prefix + x?.ToString()));
    }

    public static void ForEach<T>(
      this System.Collections.Generic.IEnumerable<T> source,
      System.Action<T> action)
    {
      if (source == null) throw new System.ArgumentNullException(nameof (source));
      if (action == null) throw new System.ArgumentNullException(nameof (action));
      // Unlike Tap, this enumerates the whole sequence immediately.
      ForEachCore<T>(source, action);
    }

    public static System.Collections.Generic.IEnumerable<T> Tap<T>(
      this System.Collections.Generic.IEnumerable<T> source,
      System.Action<T> action)
    {
      if (source == null) throw new System.ArgumentNullException(nameof (source));
      if (action == null) throw new System.ArgumentNullException(nameof (action));
      // Returning TapCore's iterator from a non-iterator method makes these checks fire at the
      // call rather than on first MoveNext.
      return TapCore<T>(source, action);
    }

    public static System.Collections.Generic.IEnumerable<TResult> Select<T, TResult>(
      this System.Collections.Generic.IEnumerable<T> source,
      System.Func<T, TResult> selector)
    {
      // These checks run only on first enumeration, not at the call.
      if (source == null) throw new System.ArgumentNullException(nameof (source));
      if (selector == null) throw new System.ArgumentNullException(nameof (selector));
      foreach (T obj in source)
        yield return selector(obj);
    }

    private static System.Collections.Generic.IEnumerable<T> TapCore<T>(
      System.Collections.Generic.IEnumerable<T> source,
      System.Action<T> action)
    {
      foreach (T obj in source)
      {
        action(obj);
        yield return obj;
      }
    }

    private static void ForEachCore<T>(System.Collections.Generic.IEnumerable<T> source, System.Action<T> action) {
        foreach (T obj in source)
            action(obj);
    }
}
