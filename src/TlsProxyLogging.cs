using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.EventLog;
using Serilog.Sinks.RollingFile;
using Serilog.Sinks.SystemConsole.Themes;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using static Rebex.TlsProxy.Config.LoggingSection;
using LogLevel = Rebex.LogLevel;

/// <summary>
///   File -- "Global"
///   Usage: Encapsulates set of globally used functions and properties.
/// </summary>
internal static class TlsProxyLogging
{
    #region Constants

    // name of the log event property marking important events
    public const string ImportantPropertyName = "LogImportantProperty";

    // file name fileNameLog
    public const string DefaultLogFileName = "tlsproxy-{Date}.log";

    // file name fileNameLogAccess
    public const string AuditLogFileName = "tlsproxy-audit-{Date}.log";

    // date placeholder in log file names
    public const string DateToken = "{Date}";

    public const string EventLogSourceName = "Rebex TLS Proxy";
    public const string EventLogName = "Application";

    /// <summary>
    ///   Log level used for warnings.
    /// </summary>
    public const LogLevel WarningLogLevel = (LogLevel)(33);

    /// <summary>
    ///   Log level used for notices.
    /// </summary>
    public const LogLevel NoticeLogLevel = (LogLevel)(35);

    /// <summary>
    ///   Log level used for fatal errors.
    /// </summary>
    public const LogLevel FatalLogLevel = (LogLevel)(50);

    /// <summary>
    ///   Serilog output template with 3 characters level suffix.
    /// </summary>
    private const string ConsoleOutputTemplate = "{Timestamp:HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}";

    /// <summary>
    ///   Serilog output template with date and bracketed level.
    /// </summary>
    private const string FileOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message}{NewLine}{Exception}";

    /// <summary>
    ///   Latin-1 (ISO-8859-1) encoding.
    /// </summary>
    public static readonly Encoding Latin1Encoding = TextEncodings.jah(28591);

    /// <summary>
    ///   Exception types treated as transient.
    /// </summary>
    public static readonly Type[] TransientExceptionTypes =
    {
        typeof(TimeoutException),
        typeof(TaskCanceledException),
        typeof(OperationCanceledException)
    };

    #endregion Constants


    /// <summary>
    ///   Converts an instance of <see cref="Serilog.Events.LogEventLevel" /> to <see cref="LogLevel" />.
    /// </summary>
    /// <param name="level"> LogEvent level. </param>
    /// <returns> Converted log level. </returns>
    /// <exception cref="ArgumentOutOfRangeException"> </exception>
    public static LogLevel ToRebexLogLevel(LogEventLevel level)
    {
        // Warning and Fatal map to custom numeric levels because the target enum is given no named
        // members for them here.
        switch (level)
        {
            case LogEventLevel.Verbose: return LogLevel.Verbose;
            case LogEventLevel.Debug: return LogLevel.Debug;
            case LogEventLevel.Information: return LogLevel.Info;
            case LogEventLevel.Warning: return WarningLogLevel;
            case LogEventLevel.Error: return LogLevel.Error;
            case LogEventLevel.Fatal: return FatalLogLevel;
            default: throw new ArgumentOutOfRangeException(nameof(level));
        }
    }


    /// <summary>
    /// Create and returns system <see cref="Serilog.Core.Logger" /> instance.
    /// </summary>
    /// <param name="runningAsService">is Running as a service</param>
    /// <returns><see cref="Serilog.Core.Logger" /> instance.</returns>
    public static Serilog.Core.Logger CreateSystemLogger(bool runningAsService)
    {
        var logger = new LoggerConfiguration();
        // Only a Windows service writes to the event log, and only errors and above, to keep the
        // system log quiet; everything else goes to the console sink with all levels.
        if (runningAsService && OperatingSystem.IsWindows())
        {
            // When this scope is active no sink is added, so the returned logger writes nothing.
            if (!ResourceScope.IsActive(ProcessingStep.uuk))
                logger.WriteTo.EventLog(EventLogSourceName, manageEventSource: true,
                    outputTemplate: "{Message}{NewLine}{Exception}",
                    restrictedToMinimumLevel: LogEventLevel.Error,
                    eventIdProvider: new EventIdProvider());
        }
        else
        {
            logger.WriteTo.Sink(new ConsoleLogSink(null), LogEventLevel.Verbose);
        }

        return logger.CreateLogger();
    }


    /// <summary>
    /// Create Logger using given parameters.
    /// </summary>
    /// <param name="minimumLevel"> Desired Log Level </param>
    /// <returns></returns>
    public static Serilog.Core.Logger CreateMinimalLogger(LogEventLevel minimumLevel = LogEventLevel.Information)
    {
        var logger = new LoggerConfiguration();
        logger.MinimumLevel.Is(minimumLevel);
        logger.WriteTo.Sink(new ConsoleLogSink(null));
        return logger.CreateLogger();
    }


    /// <summary>
    ///   Creates a new logger, using events filtered by <paramref name="minimumLevel" />, writing
    ///   to <paramref name="sink" />.
    /// </summary>
    /// <param name="minimumLevel"> Minimal Log Level. </param>
    /// <param name="sink"> Target sink. </param>
    /// <returns> Created logger. </returns>
    public static Serilog.Core.Logger CreateAuditLogger(LogEventLevel minimumLevel, BufferedLogSink sink)
    {
        var logger = new LoggerConfiguration();
        // The filter decides the effective minimum, which can sit below the requested level so
        // that events carrying the important property still pass; the level gate and the filter
        // must use the same instance or those events are cut off first.
        var privilegeLevel = new ImportantPropertyFilter(minimumLevel);
        logger.MinimumLevel.Is(privilegeLevel.EffectiveLevel);
        logger.Filter.With(privilegeLevel);
        logger.AuditTo.Sink(sink);
        return logger.CreateLogger();
    }


    /// <summary>
    ///   Creates the file logger configured from <paramref name="loggingSection" />.
    /// </summary>
    /// <param name="loggingSection"> Logging configuration section. </param>
    /// <param name="fileName"> Filename format </param>
    /// <returns> Created logger. </returns>
    public static Serilog.Core.Logger CreateFileLogger(LoggingSection loggingSection, string fileName = DefaultLogFileName)
    {
        if (loggingSection == null) throw new ArgumentNullException(nameof(loggingSection));
        // Same pairing as the audit logger: the minimum level comes from the filter, not directly
        // from the configured level.
        var privilegeLevel = new ImportantPropertyFilter(loggingSection.Global.MinLogLevel);
        var logger = new LoggerConfiguration();
        logger.MinimumLevel.Is(privilegeLevel.EffectiveLevel);
        logger.Filter.With(privilegeLevel);
        var locationRoot = loggingSection.Global.Location;
        // With no location configured the logger is still built but has no sink, so callers always
        // get a usable logger that simply discards events.
        if (!string.IsNullOrWhiteSpace(locationRoot))
        {
            // Checked before the sink is created so an unwritable folder fails at startup with an
            // I/O exception instead of at the first write.
            EnsureWritableDirectory(locationRoot);
            var locationRootFinal = Path.Combine(locationRoot, fileName);
            logger.WriteTo.RollingFile(locationRootFinal, outputTemplate: FileOutputTemplate);
        }

        return logger.CreateLogger();
    }


    /// <summary>
    ///   writes to console
    /// </summary>
    /// <param name="minimumLevel">log level</param>
    /// <param name="outputTemplate">output template</param>
    public static Serilog.Core.Logger CreateConsoleLogger(LogEventLevel minimumLevel, string outputTemplate = ConsoleOutputTemplate)
    {
        var logger = new LoggerConfiguration();
        logger.MinimumLevel.Is(minimumLevel);
        logger.WriteTo.Console(outputTemplate: outputTemplate, theme: SystemConsoleTheme.Colored);
        return logger.CreateLogger();
    }


    /// <summary>
    /// Create Logger which saves all received logs to a file.
    /// </summary>
    /// <param name="loggingSection">Logging configuration section</param>
    /// <param name="fileName">Log file name</param>
    /// <returns></returns>
    public static Serilog.Core.Logger CreateAuditFileLogger(LoggingSection loggingSection, string fileName = AuditLogFileName)
    {
        if (loggingSection == null) throw new ArgumentNullException(nameof(loggingSection));
        var logger = new LoggerConfiguration();
        // The access log uses only its own minimum level and no important-property filter, unlike
        // the main file logger.
        logger.MinimumLevel.Is(loggingSection.Access.MinLogLevel);
        var locationAccess = loggingSection.Access.Location;
        if (!string.IsNullOrWhiteSpace(locationAccess))
        {
            EnsureWritableDirectory(locationAccess);
            var locationAccessFinal = Path.Combine(locationAccess, fileName);
            // The template has no level and no exception, so audit lines hold only the timestamp
            // and the message text.
            logger.WriteTo.RollingFile(locationAccessFinal,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}{Message}{NewLine}");
        }

        return logger.CreateLogger();
    }


    /// <summary>
    /// Create a new logger which writes logs to each of the provided logger.
    /// </summary>
    /// <param name="loggers">Array Of Loggers</param>
    /// <returns></returns>
    public static Serilog.Core.Logger MergeLoggers(params Serilog.Core.Logger[] loggers)
    {
        var logger = new LoggerConfiguration();
        var minimumLevel = LogEventLevel.Fatal;
        foreach (var item in loggers)
        {
            // The merged logger's level gate must be no higher than the most verbose child,
            // otherwise events a child wants would be dropped before reaching it; starting from
            // Fatal and lowering gives, e.g., children at Warning and Debug a merged minimum of
            // Debug.
            var level = FindLowestEnabledLevel(item);
            if (level < minimumLevel)
                minimumLevel = level;
            // Each child is attached with no extra restriction, so the child's own minimum level
            // and filters alone decide what it writes.
            logger.WriteTo.Logger(item, LogEventLevel.Verbose);
        }

        logger.MinimumLevel.Is(minimumLevel);
        return logger.CreateLogger();
    }


    /// <summary>
    ///   Computes the lowest log event level that the logger processes. Levels below
    ///   <see cref="LogEventLevel.Fatal" /> are probed; if none is enabled, Fatal is returned.
    /// </summary>
    /// <param name="logger"> Logger instance, from which level is going to be extracted. </param>
    /// <returns> Lowest enabled level. </returns>
    public static LogEventLevel FindLowestEnabledLevel(this Serilog.ILogger logger)
    {
        // Probing stops below Fatal because Fatal is the fallback result anyway, so a logger with
        // nothing enabled still reports Fatal rather than a level it never accepts.
        for (var level = LogEventLevel.Verbose; level < LogEventLevel.Fatal; level++)
        {
            if (logger.IsEnabled(level))
                return level;
        }

        return LogEventLevel.Fatal;
    }


    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void EnsureEventLogSource()
    {
        // Same scope check as the system logger, so no event source is registered when event
        // logging is skipped.
        if (ResourceScope.IsActive(ProcessingStep.uuk))
            return;
        // Creating a source needs administrative rights, so it is skipped whenever the source
        // already exists.
        if (EventLog.SourceExists(EventLogSourceName))
            return;

        var source = new EventSourceCreationData(EventLogSourceName, EventLogName);
        EventLog.CreateEventSource(source);
    }


    private static void EnsureWritableDirectory(string location)
    {
        if (location == null) throw new ArgumentNullException(nameof(location));
        if (string.IsNullOrWhiteSpace(location))
            throw new ArgumentException("Location cannot be empty", nameof(location));

        Directory.CreateDirectory(location);
        // A GUID in the name keeps concurrent checks from colliding, and CreateNew fails rather
        // than overwriting if the file somehow exists.
        var fileName = Path.Combine(location, $"tlsproxy-checking-writable-{Guid.NewGuid()}");
        using (File.Open(fileName, FileMode.CreateNew))
        {
        }

        // The probe file is removed at once so only real log files remain in the folder.
        File.Delete(fileName);
    }


    public class Proxy
    {
    }


    public class Tunnel
    {
    }


    /// <summary>
    /// Windows Event log IDs is set to 0 as default.
    ///</summary>
    private class EventIdProvider : IEventIdProvider
    {
        /// <summary>
        /// Every event gets ID 0, so entries are told apart only by their message.
        /// </summary>
        public ushort ComputeEventId(Serilog.Events.LogEvent logEvent)
        {
            return 0;
        }
    }
}
