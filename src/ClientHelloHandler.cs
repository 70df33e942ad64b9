/*
 * Picks the server's next state after its first flight is produced. The base dispatch runs first,
 * then the messages sent by the new state decide the next step: if a CertificateRequest was among
 * them, the handler waits for a client Certificate (WaitClientCertificate); otherwise it goes
 * straight to WaitFinished.
 */
using System.Linq;

internal class ClientHelloHandler : HandshakeConnectionState
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ClientHelloHandler"/> class.
    /// </summary>
    public ClientHelloHandler(
        HandshakeContext3 context,
        MessageSerializer serializer,
        HandshakeConnectionState previous)
        : base(context, serializer, previous, StateId.WaitFlight2)
    { }

    protected override Tls13Result<NextState> DispatchMessage(EntryStatePseudoMessage message)
    {
        // Keeps the outgoing messages from the base result and replaces only its state.
        return OutcomeExtensions.BindThenMap(
            base.DispatchMessage(message),
            next => ResolveNextState(message),
            (next, state) => new NextState(state, next.Messages));
    }

    Tls13Result<Certificate2> ResolveNextState(EntryStatePseudoMessage message)
    {
        OneOrMany<HandshakeState2> sent = message.NewState.GetValue().Messages;

        // OneOrMany holds either one item or an array, so both shapes are searched for a
        // CertificateRequest.
        bool certificateRequested =
            (sent.IsSingle && sent.SingleItem.Message.Header.MessageType == HandshakeType2.CertificateRequest)
            || (sent.IsArray && sent.AsView.Any(state => state.Message.Header.MessageType == HandshakeType2.CertificateRequest));

        Certificate2 next = certificateRequested
            ? StateFactory.CreateNextState(this, StateId.WaitClientCertificate, Profile)
            : StateFactory.CreateNextState(this, StateId.WaitFinished, Profile);

        return OutcomeExtensions.CastValue(next);
    }
}
