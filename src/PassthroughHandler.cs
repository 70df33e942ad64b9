/// <summary>
/// Waits for EndOfEarlyData. It adds nothing of its own and leaves all handling to the base state.
/// </summary>
internal class PassthroughHandler : HandshakeConnectionState
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PassthroughHandler"/> class.
    /// </summary>
    public PassthroughHandler(
        HandshakeContext3 context,
        MessageSerializer serializer,
        HandshakeConnectionState previous)
        : base(context, serializer, previous, StateId.WaitEndOfEarlyData)
    { }

    protected override Tls13Result<NextState> DispatchMessage(EndOfEarlyDataMessage data)
    {
        return base.DispatchMessage(data);
    }
}
