/// <summary>
/// How a dataflow channel runs a read or a step: normally, or as part of closing.
/// </summary>
internal enum ChannelOption
{
    None = 0,
    Normal = 1,
    Default = Normal,
    Closing = 2,
}
