using Rebex;

/// <summary>
/// Other names under which callers write a plain entry to a scoped logger.
/// </summary>
internal static class ScopedLoggerExtensions
{
    public static void Log(this IScopedLogger log, LogLevel level, string area, string message) => log.Write(level, area, message);

    public static void LogAction(this IScopedLogger log, LogLevel level, string area, string message) => log.Write(level, area, message);

    public static void wrx(this IScopedLogger log, LogLevel level, string area, string message) => log.Write(level, area, message);
}
