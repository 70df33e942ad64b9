/// <summary>
/// Handles the client's Certificate message that answers a CertificateRequest.
/// </summary>
internal class ClientCertificateHandler : HandshakeConnectionState
{
    const string FailCertificateRequestContext = "CertificateMessage.CertificateRequestContext should be empty.";
    const string FailClientCertIsRequired = "Client certificate is required, but Certificate.CertificateList is empty.";

    /// <summary>
    /// Initializes a new instance of the <see cref="ClientCertificateHandler"/> class.
    /// </summary>
    public ClientCertificateHandler(
    HandshakeContext3 context,
    MessageSerializer serializer,
    HandshakeConnectionState previous)
    : base(context, serializer, previous, StateId.WaitClientCertificate)
    { }

    protected override Tls13Result<NextState> DispatchMessage(CertificateMessage2 certificate)
    {
        return OutcomeExtensions.BindThenMap(
            OutcomeExtensions.BindThenMap(
                HandleMessage(certificate),
                handled => GetHandshakeMessageForVerification(certificate),
                (handled, validated) => new { handled, validated }),
            x => SelectNextState(certificate),
            (x, next) => new NextState(next));
    }

    /// <summary>
    /// The request context must be empty, which matches a CertificateRequest sent during the
    /// handshake. An empty certificate list is rejected with certificate_required when the target
    /// requires a client certificate.
    /// </summary>
    Tls13Result<CertificateMessage2> GetHandshakeMessageForVerification(CertificateMessage2 data)
    {
        if (!data.CertificateData.IsEmpty)
            return Tls13Error.IllegalParameter("ServerWaitForCertificateState/validateMessageFormat - " + FailCertificateRequestContext);

        if (data.CertificateEntries.IsEmpty
            && GetMessage<ServerHandshakeStartMessage>(HandshakeType2.ServerHandshakeStart).GetValue().HasSelectedKeyShare())
            return Tls13Error.CertificateRequired("ServerWaitForCertificateState/validateMessageFormat - " + FailClientCertIsRequired);

        return data;
    }

    Tls13Result<Certificate2> SelectNextState(CertificateMessage2 certificate)
    {
        // An empty list skips CertificateVerify, because there is no key to check a signature
        // against.
        StateId next = certificate.CertificateEntries.IsEmpty ? StateId.WaitFinished : StateId.WaitCertificateVerify;
        return OutcomeExtensions.CastValue(StateFactory.CreateNextState(this, next, Profile));
    }
}
