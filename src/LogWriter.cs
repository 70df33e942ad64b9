using System;
using Rebex;

/// <summary>
/// Helpers that write to a scoped logger only when its level lets the entry through, so callers
/// can skip building messages that would be dropped. A null logger writes nothing.
/// </summary>
internal static class LogWriter
{
    public static bool IsEnabled(IScopedLogger log, LogLevel level) => log != null && level != LogLevel.Off && level >= log.Level;

    public static bool nro(IScopedLogger log, LogLevel level) => IsEnabled(log, level);

    /// <summary>
    /// Writes the message, formatted with the arguments when any are given.
    /// </summary>
    public static void Write(IScopedLogger log, LogLevel level, string area, string format, params object[] args)
    {
        if (!IsEnabled(log, level)) return;
        log.Write(level, area, args == null || args.Length == 0 ? format : StringFormatter.Format(format, args));
    }

    public static void Write(IScopedLogger log, LogLevel level, string area, Func<string> message)
    {
        if (!IsEnabled(log, level)) return;
        log.Write(level, area, message());
    }

    public static void WriteLazy(IScopedLogger log, LogLevel level, string area, Func<string> message) => Write(log, level, area, message);

    public static void WriteFormat(IScopedLogger log, LogLevel level, string area, string format, params object[] args) => Write(log, level, area, format, args);

    public static void nrr(IScopedLogger log, LogLevel level, string area, string format, params object[] args) => Write(log, level, area, format, args);

    public static void nrs(IScopedLogger log, LogLevel level, string area, string format, params object[] args) => Write(log, level, area, format, args);

    /// <summary>
    /// Writes the message with a dump of the bytes.
    /// </summary>
    public static void WriteData(IScopedLogger log, LogLevel level, string area, string message, ByteSegment<byte> data)
    {
        if (!IsEnabled(log, level)) return;
        if (data.Array == null)
            log.Write(level, area, message);
        else
            log.Write(level, area, message, data.Array, data.Offset, data.Count);
    }

    public static void nrv(IScopedLogger log, LogLevel level, string area, string message, ByteSegment<byte> data) => WriteData(log, level, area, message, data);
}
