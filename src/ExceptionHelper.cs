using System;
using System.Runtime.ExceptionServices;

/// <summary>
/// Exception helpers.
/// </summary>
internal static class ExceptionHelper
{
    /// <summary>
    /// Throws the exception again, keeping its original stack trace.
    /// </summary>
    public static void Rethrow(Exception exception) => ExceptionDispatchInfo.Capture(exception).Throw();

    public static void xbb(Exception exception) => Rethrow(exception);

    public static int GetHResult(Exception exception) => exception.HResult;
}
