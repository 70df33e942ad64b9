// Stand-in for Serilog.Sinks.EventLog.IEventIdProvider (Serilog's Windows event log sink).
using Serilog.Events;

namespace Serilog.Sinks.EventLog
{
    /// <summary>
    /// Gives the event log entry ID of a log event.
    /// </summary>
    public interface IEventIdProvider
    {
        ushort ComputeEventId(LogEvent logEvent);
    }
}
