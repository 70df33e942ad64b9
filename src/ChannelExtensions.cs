using System;

/// <summary>
/// Provides internal extension methods for channels.
/// </summary>
internal static class ChannelExtensions
{
    #region Methods
    /// <summary>
    /// Wraps the given <paramref name="channel"/> into a TLS channel wrapper that replays the already received data.
    /// </summary>
    /// <param name="channel">A channel that will underlay the wrapper.</param>
    /// <param name="receivedData">A data that has been already received from a remote endpoint.</param>
    /// <param name="endPointRole">Specifies wherher it is a client or server.</param>
    /// <returns>The wrapping channel.</returns>
    public static IChannel WrapWithHandshake(this IChannel channel, ByteSegment<byte> receivedData, EndPointRole endPointRole)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // The wrapper replays receivedData before anything is read from the inner channel.
        var wrapper = new TlsChannelWrapper(channel, receivedData);
        // Only the server role calls HasBufferedData; its result is not used, so the call only
        // matters for what it does inside the wrapper.
        if (endPointRole == EndPointRole.Server)
        {
            wrapper.HasBufferedData();
        }

        return wrapper;
    }


    /// <summary>
    /// Wraps the given <paramref name="channel"/> so that its cleanup can be suppressed by the given switch.
    /// </summary>
    /// <param name="channel">A channel that will underlay the wrapper.</param>
    /// <param name="suppressCleanupSwitch">A switch that suppresses the cleanup of the inner channel when set.</param>
    /// <returns>The wrapping channel.</returns>
    public static IChannel WithCleanupSuppression(this IChannel channel, AccessGate suppressCleanupSwitch)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // The switch is checked when cleanup runs, not when the wrapper is made, so setting it
        // later still keeps the inner channel open.
        return new CleanupSuppressingChannel(channel, suppressCleanupSwitch);
    }
    #endregion
}
