// Stand-in for Serilog.Sinks.EventLog.EventLogSink (Serilog's Windows event log sink).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.EventLog
{
    /// <summary>
    /// Writes each event as an entry of a Windows event log; the entry type follows the event's level.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class EventLogSink : ILogEventSink
    {
        private readonly System.Diagnostics.EventLog log;
        private readonly ITextFormatter textFormatter;
        private readonly IEventIdProvider eventIdProvider;

        public EventLogSink(string source, string logName, ITextFormatter textFormatter, string machineName, bool manageEventSource, IEventIdProvider eventIdProvider)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            this.textFormatter = textFormatter ?? throw new ArgumentNullException(nameof(textFormatter));
            this.eventIdProvider = eventIdProvider ?? throw new ArgumentNullException(nameof(eventIdProvider));

            if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source, machineName))
                System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, logName) { MachineName = machineName });

            log = new System.Diagnostics.EventLog(logName, machineName, source);
        }

        public void Emit(LogEvent logEvent)
        {
            var type = logEvent.Level switch
            {
                LogEventLevel.Error or LogEventLevel.Fatal => EventLogEntryType.Error,
                LogEventLevel.Warning => EventLogEntryType.Warning,
                _ => EventLogEntryType.Information,
            };

            using var text = new StringWriter();
            textFormatter.Format(logEvent, text);
            // This stub writes the text at any length; Serilog's sink cuts text longer than an
            // event log entry allows before writing it.
            log.WriteEntry(text.ToString(), type, eventIdProvider.ComputeEventId(logEvent));
        }
    }
}
