/// <summary>
/// Represents the client state which accepts either the Certificate or the CertificateRequest message.
/// </summary>
internal class SignatureAlgorithmsHandshake : ExtensionHandshake
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SignatureAlgorithmsHandshake"/> class.
	/// </summary>
	public SignatureAlgorithmsHandshake(HandshakeContext3 context, MessageSerializer serializer, HandshakeConnectionState next)
		: base(context, next, serializer, StateId.WaitCertificateOrCertificateRequest)
	{
	}


	/// <summary>
	/// Validates the received CertificateRequest message and moves to the next state.
	/// </summary>
	protected override Tls13Result<NextState> DispatchMessage(CertificateRequestMessage2 message)
	{
		// The request context must be empty, because during the handshake it has to be zero
		// length.
		var contextChecked = CertificateAuthMessages.CheckIsEmptyCertificateRequestContext(message);

		// The signature algorithms extension is checked only after the context check passes, and
		// the first failure is returned.
		var algorithmsChecked = OutcomeExtensions.BindThenMap(
			contextChecked,
			_ => CertificateAuthMessages.CheckSignatureAlgorithmsExtension(message),
			(contextResult, algorithmsResult) => new SignaturePair<Unit, Unit>(contextResult, algorithmsResult));

		// The message is recorded only when both checks pass, so a rejected request leaves the
		// transcript untouched.
		var handled = OutcomeExtensions.BindThenMap(
			algorithmsChecked,
			_ => HandleMessage(message),
			(checks, received) => new ContextPair<SignaturePair<Unit, Unit>, HandshakeMessage3>(checks, received));

		var withState = OutcomeExtensions.Map(
			handled,
			pair => new SignatureResultValue<ContextPair<SignaturePair<Unit, Unit>, HandshakeMessage3>, Certificate2>(pair, StateFactory.CreateNextState(this, StateId.WaitCertificate, Profile)));

		return OutcomeExtensions.Map(withState, result => new NextState(result.Second));
	}
}
