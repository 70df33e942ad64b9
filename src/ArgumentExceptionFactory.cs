using System;

/// <summary>
/// Creates argument exceptions.
/// </summary>
internal static class ArgumentExceptionFactory
{
    public static ArgumentOutOfRangeException CreateArgumentOutOfRangeException(string paramName, object actualValue, string message)
        => new ArgumentOutOfRangeException(paramName, actualValue, message);
}
