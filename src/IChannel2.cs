using System.Threading.Tasks;

/// <summary>
/// The TLS dataflow channel as seen by the dataflow items and the handshake: it takes back
/// finished requests and actions, sends protocol messages and swaps keys (TlsDataFlowChannelBase).
/// </summary>
internal interface IChannel2
{
    Task SendAsync(IHandshakeState receivedMessage);

    Task SendAsync(IOperationHost sendMessage);

    Task SendAsync(ActionBase message);

    Task<int> WriteAsync(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys);

    Task<int> WriteAsync(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys, bool flush);

    /// <summary>
    /// Swaps in new output keys.
    /// </summary>
    Task CloseAsync(Optional<TrafficKeyStateBase> segments);

    Task<IContext> ReceiveMessageAsync();
}
