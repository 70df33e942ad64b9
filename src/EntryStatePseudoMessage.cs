/// <summary>
/// Pseudo message that carries an optional next state to the connection state's ProcessMessage
/// overload when dispatched. It has an empty body and reports IsPseudoMessage as true, and the
/// shared Instance carries None.
/// </summary>
internal class EntryStatePseudoMessage : HandshakeMessage3
{
    /// <summary>
    /// Contains 'EntryNewStatePseudoMessage'
    /// </summary>
    private const string PseudoMessageName = "EntryNewStatePseudoMessage";
    public static EntryStatePseudoMessage Instance { get { return instance; } }
    private static readonly EntryStatePseudoMessage instance = new EntryStatePseudoMessage();

    private Optional<NextState> newState;
    /// <summary>
    /// NewState is set only here, because its setter is private.
    /// </summary>
    public EntryStatePseudoMessage(Optional<NextState> newState) { NewState = newState; }
    private EntryStatePseudoMessage() : this(Optional<NextState>.None) { }

    public Optional<NextState> NewState
    {
        get { return newState; }
        private set { newState = value; }
    }

    public override bool IsPseudoMessage { get { EnsureNotDisposed(); return true; } }
    public override string GetName()
    {
        EnsureNotDisposed();
        return PseudoMessageName;
    }

    protected override int GetBodyLength()
    {
        return 0;
    }

    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.EntryNewStatePseudo;
    }

    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }
}
