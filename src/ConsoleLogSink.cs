using System;
using System.IO;
using Serilog.Core;
using Serilog.Events;

/// <summary>
/// Console sink of the command-line logger: writes each event's message, followed by the message of its
/// exception if any, as one line to standard output; warnings are shown in yellow and errors in red.
/// </summary>
internal class ConsoleLogSink : ILogEventSink
{
    private static readonly object ConsoleLock = new object();

    private readonly IFormatProvider formatProvider;

    /// <summary>
    /// A null <paramref name="formatProvider"/> renders values with the current culture.
    /// </summary>
    public ConsoleLogSink(IFormatProvider formatProvider)
    {
        this.formatProvider = formatProvider;
    }

    public void Emit(LogEvent logEvent)
    {
        var text = new StringWriter();
        logEvent.RenderMessage(text, formatProvider);
        // The exception's message is added unless the message already is that text.
        if (logEvent.Exception != null && text.ToString() != logEvent.Exception.Message)
            text.Write(Environment.NewLine + logEvent.Exception.Message);

        lock (ConsoleLock)
        {
            switch (logEvent.Level)
            {
                case LogEventLevel.Fatal:
                case LogEventLevel.Error:
                    ConsoleUi.WithColor(ConsoleColor.Red, () => Console.WriteLine(text.ToString()));
                    break;

                case LogEventLevel.Warning:
                    ConsoleUi.WithColor(ConsoleColor.Yellow, () => Console.WriteLine(text.ToString()));
                    break;

                default:
                    Console.WriteLine(text.ToString());
                    break;
            }
        }
    }
}
