/// <summary>
/// Placeholder handshake message that carries only a non-negative count of bytes still needed for a
/// full message, and reports that count as its body length. The shared Instance holds a count of
/// zero. Accept always throws, so dispatching this message is an error.
/// </summary>
internal class EmptyPseudoMessage : HandshakeMessage3
{
    public static readonly EmptyPseudoMessage Instance = new();

    private readonly int requiredBytesForFullMessage;

    public EmptyPseudoMessage() : this(0) { }

    public EmptyPseudoMessage(int requiredBytesForFullMessage)
    {
        if (requiredBytesForFullMessage < 0)
            throw new System.ArgumentOutOfRangeException("requiredBytesForFullMessage");

        this.requiredBytesForFullMessage = requiredBytesForFullMessage;
    }

    public int RequiredBytesForFullMessage { get { EnsureNotDisposed(); return requiredBytesForFullMessage; } }

    public override string GetName()
    {
        EnsureNotDisposed();
        return "EmptyPseudoMessage";
    }
    protected override int GetBodyLength()
    {
        return RequiredBytesForFullMessage;
    }

    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.EmptyPseudo;
    }

    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        throw new System.InvalidOperationException();
    }
}
