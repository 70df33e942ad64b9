using System;
using Serilog.Core;
using Serilog.Events;

/// <summary>
/// Log sink that keeps formatted log events in an in-memory buffer.
/// </summary>
internal class BufferedLogSink : ILogEventSink
{
    /// <summary>
    /// Shared by all writers and readers; every access locks on this builder, so lines from
    /// concurrent calls never interleave.
    /// </summary>
    private readonly System.Text.StringBuilder sb =
        new System.Text.StringBuilder();

    public void Emit(LogEvent logEvent)
    {
        lock (sb)
        {
            // Uses the event's own timestamp, whereas WriteEntry stamps lines with the local time
            // at the moment of writing.
            sb.AppendLine($"{logEvent.Timestamp:HH:mm:ss.fff} {this.LogLevelText(logEvent.Level)} {logEvent.RenderMessage()}");
        }
    }

    /// <summary>
    /// Writes a log event with level Debug.
    /// </summary>
    /// <param name="Message"></param>
    public void WriteDebug(string Message)
    {
        this.WriteEntry(LogEventLevel.Debug, Message);
    }

    /// <summary>
    /// Writes a log event with level Information.
    /// </summary>
    /// <param name="Message"></param>
    public void WriteInformation(string Message)
    {
        this.WriteEntry(LogEventLevel.Information, Message);
    }

    /// <summary>
    /// Writes a log event with level Error.
    /// </summary>
    /// <param name="Message"></param>
    public void WriteWarning(string Message)
    {
        // Despite the method name, the entry is recorded at Error level and shows as "ERR".
        this.WriteEntry(LogEventLevel.Error, Message);
    }

    /// <summary>
    /// Clears the current buffer.
    /// </summary>
    public void ClearBuffer()
    {
        lock (sb)
            this.sb.Clear();
    }

    public void WriteEntry(LogEventLevel aLevel, string aMessage)
    {
        // Each entry is one AppendLine, so a line is always complete when ToString reads the
        // buffer.
        lock (sb) //ReSharper disable once UseStringInterpolation
            sb.AppendLine(string.Format("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, this.LogLevelText(aLevel), aMessage));
    }


    /// <summary>
    /// Maps levels to fixed three-letter tags so columns line up; an unknown level falls back to
    /// its enum name.
    /// </summary>
    private string LogLevelText(LogEventLevel level)
    {
        switch (level)
        {
            case LogEventLevel.Verbose:
                return "VRB";
            case LogEventLevel.Debug:
                return "DBG";
            case LogEventLevel.Information:
                return "INF";
            case LogEventLevel.Warning:
                return "WRN";
            case LogEventLevel.Error:
                return "ERR";
            case LogEventLevel.Fatal:
                return "FTL";
            default:
                return level.ToString();
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Snapshot under the lock; the buffer keeps growing until ClearBuffer is called.
        lock (sb)
            return sb.ToString();
    }
}
