using System.Threading.Tasks;

/// <summary>
/// A dataflow item that hands itself to the matching method of the channel.
/// </summary>
internal interface HandshakeMessage4
{
    Task Accept(IChannel2 channel);
}
