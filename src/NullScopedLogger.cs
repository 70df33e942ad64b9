/*
 * Implements IScopedLogger as a no-op: Level reports Off and both Write overloads ignore their
 * arguments. The private constructor leaves Instance as the only object.
 */
using Rebex;

/// <summary>
/// A scoped logger that writes nothing.
/// </summary>
internal sealed class NullScopedLogger : IScopedLogger
{
    public static readonly NullScopedLogger Instance = new NullScopedLogger();

    private NullScopedLogger()
    {
    }

    public LogLevel Level => LogLevel.Off;

    public void Write(LogLevel level, string area, string message)
    {
    }

    public void Write(LogLevel level, string area, string message, byte[] data, int offset, int count)
    {
    }
}
