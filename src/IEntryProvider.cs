using System.Net.Sockets;

/// <summary>
/// Exposes what a channel runs on: the transport or the system socket, when there is one.
/// </summary>
internal interface IEntryProvider
{
    Optional<ITransport2> Transport { get; }

    Optional<Socket> Socket { get; }
}
