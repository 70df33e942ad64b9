using System.Threading.Tasks;

/// <summary>
/// The TLS dataflow channel as seen by the dataflow items and the handshake: it takes back
/// finished requests and actions, sends protocol messages and swaps keys.
/// </summary>
internal interface IChannel2
{
    Task Visit(IHandshakeState state);

    Task Visit(ActionBase action);

    Task ProcessStateAsync(IHandshakeState state);

    Task SendAsync(IOperationHost operation);

    Task<int> SendAsync(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys);

    Task<int> ygv(ProtocolMessage message, Optional<TrafficKeyStateBase> readKeys, Optional<TrafficKeyStateBase> writeKeys, bool flush);

    Task AwaitKeyChangeAsync(Optional<TrafficKeyStateBase> keys);

    Task<IContext> GetContextAsync();
}
