using System;
using System.Threading;
using Rebex;

/// <summary>
/// Writes the entries of one object (its type and instance id) to a target logger. Without a
/// target nothing is written.
/// </summary>
internal class LogWriter2 : IScopedLogger, ILogger2
{
    public static readonly LogWriter2 Empty = new LogWriter2(null, null, null);

    private readonly Type sourceType;
    private readonly int instanceId;
    private ILogger2 logger;
    private int rawDataSuppressed;

    public LogWriter2(Type sourceType, int? instanceId, ILogger2 logger)
    {
        this.sourceType = sourceType;
        this.instanceId = instanceId ?? -1;
        this.logger = logger;
    }

    public ILogger2 Logger
    {
        get => logger;
        set => logger = value;
    }

    public ILogger2 Target
    {
        get => logger;
        set => logger = value;
    }

    /// <summary>
    /// The target's level; Off when there is no target.
    /// </summary>
    public LogLevel Level
    {
        get
        {
            ILogger2 target = logger;
            return target == null ? LogLevel.Off : target.Level;
        }
        set
        {
            ILogger2 target = logger;
            if (target != null) target.Level = value;
        }
    }

    /// <summary>
    /// While true, data dumps are left out and only their messages are written.
    /// </summary>
    public bool IsRawDataSuppressed => Volatile.Read(ref rawDataSuppressed) > 0;

    /// <summary>
    /// Suppresses data dumps until the returned object is disposed; false changes nothing.
    /// </summary>
    public IDisposable SuppressRawData(bool suppress)
    {
        if (!suppress) return new Scope(null);
        Interlocked.Increment(ref rawDataSuppressed);
        return new Scope(this);
    }

    public void Write(LogLevel level, string area, string message)
    {
        ILogger2 target = logger;
        if (target == null || level < target.Level) return;
        target.Write(level, sourceType, instanceId, area, message);
    }

    public void Write(LogLevel level, string area, string message, byte[] data, int offset, int count)
    {
        ILogger2 target = logger;
        if (target == null || level < target.Level) return;
        if (IsRawDataSuppressed)
            target.Write(level, sourceType, instanceId, area, message);
        else
            target.Write(level, sourceType, instanceId, area, message, data, offset, count);
    }

    void ILogger2.Write(LogLevel level, Type source, int thread, string area, string message)
    {
        logger?.Write(level, source, thread, area, message);
    }

    void ILogger2.Write(LogLevel level, Type source, int thread, string area, string message, byte[] data, int offset, int count)
    {
        logger?.Write(level, source, thread, area, message, data, offset, count);
    }

    private sealed class Scope : IDisposable
    {
        private LogWriter2 owner;

        public Scope(LogWriter2 owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            LogWriter2 current = Interlocked.Exchange(ref owner, null);
            if (current != null) Interlocked.Decrement(ref current.rawDataSuppressed);
        }
    }
}
