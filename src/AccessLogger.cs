using System;
using System.Net;
using Serilog;
using Serilog.Core;
using Serilog.Events;

/// <summary>
/// This class is wrapping the individual logging types
/// </summary>
internal class AccessLogger {
    /// <summary>
    /// A single destructuring template, with only the timestamp and Message - no addition of any properties.
    /// </summary>
    public const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}{Message}{NewLine}";

    /// <summary>
    /// A logging access object is created.  This is used for logging access information to log-files, windows-eventlog, etc.
    /// </summary>
    public AccessLogger() {
        // Reads the static DefaultLogger at construction, so later assignments to it do not affect
        // loggers already created.
        var c = DefaultLogger;
        if (c == null) { throw new InvalidOperationException("Access logger not set."); }
        this.logger = c;
    }

    // We're given all the context in the constructor.
    private readonly Serilog.ILogger logger;

    // Was there any logging registered for this trace-level?
    public bool IsLevelEnabled(LogEventLevel level) {
        return this.logger.IsEnabled(level);
    }

    public void LogVerbose(int port, IPAddress address, string site, string details) {
        // Skips formatting when the level is disabled; the empty catch keeps a failing sink from
        // affecting the caller.
        if (!this.logger.IsEnabled(LogEventLevel.Verbose)) { return; }

        try {
            this.logger.Verbose(FormatEntry(port, address, site, details));
        } catch {
        }
    }

    public void LogDebug(int port, IPAddress address, string site, string details) {
        if (!this.logger.IsEnabled(LogEventLevel.Debug)) { return; }

        try {
            this.logger.Debug(FormatEntry(port, address, site, details));
        } catch {
        }
    }

    public void LogInformation(int port, IPAddress address, string site, string details) {
        if (!this.logger.IsEnabled(LogEventLevel.Information)) { return; }

        try {
            this.logger.Information(FormatEntry(port, address, site, details));
        } catch {
        }
    }

    public void LogWarning(int port, IPAddress address, string site, string details) {
        if (!this.logger.IsEnabled(LogEventLevel.Warning)) { return; }

        try {
            this.logger.Warning(FormatEntry(port, address, site, details));
        } catch {
        }
    }

    /// <summary>
    /// Takes a bunch of values that shows info-type access information like: Port#, Remote-IP, Sitename.
    /// </summary>
    static string FormatEntry(int port, IPAddress address, string site, string details) {
        // Casting to uint prints a negative port as its unsigned value; D6 zero-pads to at least
        // six digits, so port 443 gives ";000443;". Quotes inside the values are not escaped.
        return $";{(uint)port:D6};\"{details}\";\"{address}\";\"{site}\"";
    }

    /// <summary>
    /// Logger for all the access attempts_(both successful and otherwise).
    ///
    /// If the Logger is left unspecified, an empty logger will be used.
    /// </summary>
    public static Serilog.ILogger DefaultLogger = new Serilog.LoggerConfiguration().CreateLogger();
}

/// <summary>
/// This one is taking the log-lines from Rebex, and will write them to the Serilog.Log,
/// translated from LogLevel to LogEventLevel.
/// </summary>
internal class RebexLogSink : LogWriterBase {
    private const Rebex.LogLevel NoLevel = (Rebex.LogLevel)0;
    private const Rebex.LogLevel StatusLevel = (Rebex.LogLevel)33;
    private const Rebex.LogLevel WarningLevel = (Rebex.LogLevel)35;
    private const Rebex.LogLevel FatalLevel = (Rebex.LogLevel)50;

    private readonly Serilog.ILogger importantLogger;

    public RebexLogSink(Serilog.Events.LogEventLevel level) {
        this.wph = TlsProxyLogging.ToRebexLogLevel(level);
        // Adds the property that ImportantPropertyFilter looks for; only the key's presence
        // matters, not its value.
        this.importantLogger = Log.ForContext("LogImportantProperty", null);
    }

    public override void WriteEntry(Rebex.LogLevel level, Type objectType, int objectId, string area, string message) {
        if (objectType == typeof(TlsProxyLogging.Tunnel)) {
            // The id is cast to uint so a negative id prints as a large positive number instead of
            // with a minus sign.
            message = $"Tunnel({(uint)objectId}){area}: {message}";
        }

        switch (level) {
            case NoLevel:
            case Rebex.LogLevel.Verbose:
                Log.Verbose(message);
                return;

            case Rebex.LogLevel.Debug:
                Log.Debug(message);
                return;

            case Rebex.LogLevel.Info:
                Log.Information(message);
                return;

            // Status entries are written at Information but tagged, so they survive a
            // Warning-level filter that drops plain Information.
            case StatusLevel:
                this.importantLogger.Information(message);
                return;

            case WarningLevel:
                Serilog.Log.Warning(message);
                return;

            case Rebex.LogLevel.Error:
                Serilog.Log.Error(message);
                return;

            case FatalLevel:
                Serilog.Log.Fatal(message);
                return;
        }

        // Levels not matched above are still written at Information rather than dropped.
        Log.Information(message);
    }
}

internal class ImportantPropertyFilter : Serilog.Core.ILogEventFilter {
    public Serilog.Events.LogEventLevel EffectiveLevel => MapLevel(this.level);

    public ImportantPropertyFilter(Serilog.Events.LogEventLevel level) {
        this.level = level;
    }

    public bool IsEnabled(Serilog.Events.LogEvent e) {
        // Any configured level other than Warning passes every event here, leaving level gating to
        // the logger itself.
        if (this.level != LogEventLevel.Warning) { return true; }

        if (e.Level != LogEventLevel.Information) { return true; }

        // Reached only when the configured level is Warning and the event is Information; such
        // events pass only when tagged with this property, as the sink's StatusLevel entries are.
        return e.Properties.ContainsKey("LogImportantProperty");
    }

    private Serilog.Events.LogEventLevel level;

    /// <summary>
    /// Given a logging level from the configuration file, map it to a serilog log-level.
    /// </summary>
    public static Serilog.Events.LogEventLevel MapLevel(Serilog.Events.LogEventLevel level) {
        // A configured Warning opens the pipeline down to Information so that tagged important
        // messages can reach the filter; untagged Information is then dropped by IsEnabled.
        if (level == LogEventLevel.Warning) { return LogEventLevel.Information; }

        return level;
    }

}
