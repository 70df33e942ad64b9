/*
 * Provides chaining helpers over Tls13Result. The mapping and binding methods test HasError first,
 * and on error they carry the same Tls13Error into a result of the new type without calling the
 * supplied delegate. On success the value goes either to a mapper, whose plain return is converted
 * into a result, or to a binder, whose own result is returned as it stands. Select and SelectMany
 * are aliases that let LINQ query syntax chain these steps.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

[DebuggerStepThrough]
internal static class OutcomeExtensions
{
    /// <summary>
    /// Relies on Tls13Result's explicit conversion from Tls13Error; CastValue below does the same
    /// from a plain value, so T can be chosen through extension-method syntax.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<T> CastFailure<T>(this Tls13Error error) => (Tls13Result<T>)error;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<T> CastValue<T>(this T value) => (Tls13Result<T>)value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> Map<TSource, TResult>(this Tls13Result<TSource> result, Callback<TSource, TResult> mapper)
    {
        // The mapper's return is wrapped by conversion into a successful result, and a failed
        // source never reaches the mapper.
        if (!result.HasError) return (Tls13Result<TResult>)mapper.Invoke(result.Value);
        return new Tls13Result<TResult>(result.Error);
    }

    /// <summary>
    /// Unlike Map, a delegate runs on both branches: onError may keep or rewrite the error, and
    /// whichever error it returns becomes the failure of the new result.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> Match<TSource, TResult>(
        this Tls13Result<TSource> result,
        Callback<Tls13Error, Tls13Error> onError,
        Callback<TSource, TResult> onValue)
    {
        if (!result.HasError) return (Tls13Result<TResult>)onValue.Invoke(result.Value);
        return (Tls13Result<TResult>)onError.Invoke(result.Error);
    }

    /// <summary>
    /// Named for LINQ query syntax, so a query over a result compiles to Map.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> Select<TSource, TResult>(this Tls13Result<TSource> result, Callback<TSource, TResult> selector)
        => Map(result, selector);

    /// <summary>
    /// The extra arguments reach the mapper after the value, in the order given; a failed source
    /// skips the mapper and keeps its error.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> MapWithTwoArgs<TSource, T1, T2, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, T2, TResult> mapper,
        T1 arg1,
        T2 arg2)
    {
        if (!result.HasError) return (Tls13Result<TResult>)mapper(result.Value, arg1, arg2);
        return new Tls13Result<TResult>(result.Error);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> MapWithArg<TSource, T1, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, TResult> mapper,
        T1 arg1)
    {
        if (!result.HasError) return (Tls13Result<TResult>)mapper(result.Value, arg1);
        return new Tls13Result<TResult>(result.Error);
    }

    /// <summary>
    /// The binder returns a result itself, so its failure is returned unchanged rather than being
    /// wrapped a second time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> Bind<TSource, TResult>(this Tls13Result<TSource> result, Callback<TSource, Tls13Result<TResult>> binder)
    {
        if (!result.HasError) return binder.Invoke(result.Value);
        return new Tls13Result<TResult>(result.Error);
    }

    /// <summary>
    /// Alias of Bind for query syntax.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> SelectMany<TSource, TResult>(this Tls13Result<TSource> result, Callback<TSource, Tls13Result<TResult>> binder)
        => Bind(result, binder);

    /// <summary>
    /// Example: a source value of 5 and a binder returning success 7 give projector(5, 7); a failed
    /// source skips the binder, and a failed binder returns its own error, not the source's,
    /// without running the projector.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<T> BindThenMap<TSource, TResult, T>(
        this Tls13Result<TSource> result,
        Callback<TSource, Tls13Result<TResult>> binder,
        Func<TSource, TResult, T> projector)
    {
        if (result.HasError) return new Tls13Result<T>(result.Error);
        Tls13Result<TResult> inner = binder.Invoke(result.Value);
        if (inner.HasError) return new Tls13Result<T>(inner.Error);
        return (Tls13Result<T>)projector(result.Value, inner.Value);
    }

    /// <summary>
    /// Same as Bind but with one extra argument passed after the value; the binder's result,
    /// success or failure, is returned as it stands.
    /// </summary>
    public static Tls13Result<TResult> BindWithArg<TSource, T1, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, Tls13Result<TResult>> binder,
        T1 arg1)
    {
        if (result.HasError) return new Tls13Result<TResult>(result.Error);
        return binder(result.Value, arg1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> BindWithTwoArgs<TSource, T1, T2, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, T2, Tls13Result<TResult>> binder,
        T1 arg1,
        T2 arg2)
    {
        if (result.HasError) return new Tls13Result<TResult>(result.Error);
        return binder(result.Value, arg1, arg2);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> BindWithThreeArgs<TSource, T1, T2, T3, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, T2, T3, Tls13Result<TResult>> binder,
        T1 arg1,
        T2 arg2,
        T3 arg3)
    {
        if (result.HasError) return new Tls13Result<TResult>(result.Error);
        return binder(result.Value, arg1, arg2, arg3);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> BindWithFourArgs<TSource, T1, T2, T3, T4, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, T2, T3, T4, Tls13Result<TResult>> binder,
        T1 arg1,
        T2 arg2,
        T3 arg3,
        T4 arg4)
    {
        if (result.HasError) return new Tls13Result<TResult>(result.Error);
        return binder(result.Value, arg1, arg2, arg3, arg4);
    }

    /// <summary>
    /// The last of the argument-threading binds; like the others, arguments follow the value in
    /// declaration order, and a failed source returns before the binder is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Tls13Result<TResult> BindWithFiveArgs<TSource, T1, T2, T3, T4, T5, TResult>(
        this Tls13Result<TSource> result,
        Func<TSource, T1, T2, T3, T4, T5, Tls13Result<TResult>> binder,
        T1 arg1,
        T2 arg2,
        T3 arg3,
        T4 arg4,
        T5 arg5)
    {
        if (result.HasError) return new Tls13Result<TResult>(result.Error);
        return binder(result.Value, arg1, arg2, arg3, arg4, arg5);
    }
}
