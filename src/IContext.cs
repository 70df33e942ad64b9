/// <summary>
/// Per-request context of the dataflow (Connection, NullConnection). Close releases the caller's
/// reference to it.
/// </summary>
internal interface IContext
{
    IDataRequest Request { get; }

    IScopedLogger Log { get; }

    bool IsNull { get; }

    ConnectionStatistics Statistics { get; }

    int Close();
}
