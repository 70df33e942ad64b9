using System.Collections.Concurrent;

/// <summary>
/// Per-request context of the dataflow (Connection, NullConnection).
/// </summary>
internal interface IContext
{
    int ConnectionId { get; }

    string NetworkProtocol { get; }

    IScopedLogger Log { get; }

    IDataRequest Request { get; }

    ConcurrentDictionary<object, object> Properties { get; }

    bool IsNull { get; }

    int Poll();

    int Close();
}
