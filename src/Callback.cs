/// <summary>
/// Function delegate from one argument to a result, contravariant in the argument and covariant in
/// the result.
/// </summary>
internal delegate TResult Callback<in T, out TResult>(T arg);
