/// <summary>
/// Base of the channels that run a protocol over a lower channel.
/// </summary>
internal abstract class ChannelBase
{
}
