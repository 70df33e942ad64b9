// Stand-in for Serilog.LoggerConfigurationEventLogExtensions (WriteTo.EventLog of Serilog's Windows event log sink).
using System;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog
{
    /// <summary>
    /// Adds the Windows event log sink to a logger configuration; fails on other systems, which have no event log.
    /// </summary>
    public static class LoggerConfigurationEventLogExtensions
    {
        private const string DefaultOutputTemplate = "{Message}{NewLine}{Exception}";

        public static LoggerConfiguration EventLog(
            this LoggerSinkConfiguration loggerConfiguration,
            string source,
            string logName = null,
            string machineName = ".",
            bool manageEventSource = false,
            string outputTemplate = DefaultOutputTemplate,
            IFormatProvider formatProvider = null,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            IEventIdProvider eventIdProvider = null)
        {
            if (loggerConfiguration == null) throw new ArgumentNullException(nameof(loggerConfiguration));
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("The event log sink needs the Windows event log.");

            var formatter = new MessageTemplateTextFormatter(outputTemplate ?? DefaultOutputTemplate, formatProvider);
            var sink = new EventLogSink(source, logName ?? "Application", formatter, machineName ?? ".", manageEventSource, eventIdProvider ?? new ZeroEventIdProvider());
            return loggerConfiguration.Sink(sink, restrictedToMinimumLevel);
        }

        /// <summary>
        /// Gives every event the ID 0.
        /// </summary>
        private class ZeroEventIdProvider : IEventIdProvider
        {
            public ushort ComputeEventId(LogEvent logEvent) => 0;
        }
    }
}
