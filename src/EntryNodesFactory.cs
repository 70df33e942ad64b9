/// <summary>
/// Builds the TLS 1.3 dataflow (sender, receiver, handshake controller) over a lower channel.
/// </summary>
internal interface EntryNodesFactory
{
    ChannelSession CreateHandshakeChannel(IChannel lowerLayerChannel, int protocolVersion, IScopedLogger log, Tls13Configuration channelSettings);
}
