/*
 * Turns each log entry into one text line and passes it down overridable steps. Write filters by
 * level and by the writer's closed and disposed state, then WriteEntry builds the line and calls
 * WriteMessage, which calls WriteInternal, which calls WriteText. WriteText does nothing here, so
 * a subclass must override one of these steps for anything to be written. Level and wph read and
 * write the same m_level field.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Rebex;

/// <summary>
/// Base of the log writers. An entry at or above the writer's level is formatted as one line
/// ("time level type(id) area: message", plus a hex dump for data) and passed down through
/// WriteMessage, WriteInternal and WriteText; a writer overrides the step it needs.
/// </summary>
internal abstract partial class LogWriterBase : ILogger2, IDisposable
{
    /// <summary>
    /// The lowest level written.
    /// </summary>
    protected LogLevel m_level = LogLevel.Info;

    protected LogLevel wph
    {
        get => m_level;
        set => m_level = value;
    }

    public LogLevel Level
    {
        get => m_level;
        set => m_level = value;
    }

    protected virtual bool IsClosed => false;

    protected virtual bool IsDisposed => false;

    /// <summary>
    /// Drops the entry when it or the writer's level is Off, when it is below the writer's level,
    /// or when a subclass reports being closed or disposed.
    /// </summary>
    private bool IsEnabled(LogLevel level) => level != LogLevel.Off && m_level != LogLevel.Off && level >= m_level && !IsClosed && !IsDisposed;

    public virtual void Write(LogLevel level, Type sourceType, int instanceId, string area, string message)
    {
        if (!IsEnabled(level)) return;
        WriteEntry(level, sourceType, instanceId, area, message);
    }

    public virtual void Write(LogLevel level, Type sourceType, int instanceId, string area, string message, byte[] data, int offset, int count)
    {
        if (!IsEnabled(level)) return;
        // When data is null or count is zero or less, FormatData returns an empty string, so the
        // message simply ends with a bare line break.
        WriteEntry(level, sourceType, instanceId, area, message + Environment.NewLine + FormatData(data, offset, count));
    }

    public virtual void WriteEntry(LogLevel level, Type objectType, int objectId, string area, string message)
    {
        var line = new StringBuilder();
        // Local time with milliseconds, in the invariant culture so the format does not change
        // with the machine's culture.
        line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        line.Append(' ').Append(GetLevelName(level));
        if (objectType != null)
        {
            line.Append(' ').Append(objectType.Name);
            // A negative id, such as the -1 that rpu passes, leaves the parenthesised id out.
            if (objectId >= 0) line.Append('(').Append(objectId.ToString(CultureInfo.InvariantCulture)).Append(')');
        }
        if (!string.IsNullOrEmpty(area)) line.Append(' ').Append(area).Append(':');
        line.Append(' ').Append(message).Append(Environment.NewLine);
        WriteMessage(line.ToString());
    }

    protected virtual void WriteMessage(string text) => WriteInternal(text);

    protected virtual void WriteInternal(string message) => WriteText(message);

    /// <summary>
    /// Empty in the base class, so entries are lost unless a subclass overrides this or an earlier
    /// step.
    /// </summary>
    protected virtual void WriteText(string text)
    {
    }

    /// <summary>
    /// Writes the runtime environment as an Info entry.
    /// </summary>
    protected void rpu()
    {
        // Calls WriteEntry directly, so this entry skips the level check done in Write.
        WriteEntry(LogLevel.Info, GetType(), -1, "Info",
            StringFormatter.Format("Environment: {0}; {1}; {2}.", RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription, RuntimeInformation.ProcessArchitecture));
    }

    private static string GetLevelName(LogLevel level)
    {
        switch (level)
        {
            case LogLevel.Verbose: return "VERBOSE";
            case LogLevel.Debug: return "DEBUG";
            case LogLevel.Info: return "INFO";
            case LogLevel.Error: return "ERROR";
            // Any level without a name above is written as its number.
            default: return ((int)level).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Formats the bytes as hex lines of 16, each with its offset and the printable characters.
    /// </summary>
    protected static string FormatData(byte[] data, int offset, int count)
    {
        if (data == null || count <= 0) return string.Empty;
        var text = new StringBuilder();
        // Example: count 20 gives two rows at offsets 0000 and 0010; the second row holds 4 bytes
        // plus 12 blank slots of three spaces, which keeps its character column aligned.
        for (int line = 0; line < count; line += 16)
        {
            int n = Math.Min(16, count - line);
            text.Append(' ').Append(line.ToString("X4", CultureInfo.InvariantCulture)).Append(" |");
            for (int i = 0; i < 16; i++)
                text.Append(i < n ? data[offset + line + i].ToString("X2", CultureInfo.InvariantCulture) + (i == 7 ? "-" : " ") : "   ");
            text.Append("| ");
            for (int i = 0; i < n; i++)
            {
                byte b = data[offset + line + i];
                text.Append(b >= 32 && b < 127 ? (char)b : '.');
            }
            // No line break follows the last row.
            if (line + 16 < count) text.Append(Environment.NewLine);
        }
        return text.ToString();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
