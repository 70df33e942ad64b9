using Rebex;

/// <summary>
/// A log target for a connection upgrade: formatted entries, and the logger handed to the TLS
/// socket it creates.
/// </summary>
internal interface ILogSink2
{
    ILogger2 TraceSettings { get; }

    void Write(LogLevel level, string area, string format, object[] args);
}
