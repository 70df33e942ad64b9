/// <summary>
/// Represents the client state which accepts the Certificate message.
/// </summary>
internal class ExtensionHandshake : HandshakeConnectionState
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ExtensionHandshake"/> class.
	/// </summary>
	public ExtensionHandshake(HandshakeContext3 context, HandshakeConnectionState next, MessageSerializer serializer, StateId stateId = StateId.WaitCertificate)
		: base(context, serializer, next, stateId)
	{
	}


	/// <summary>
	/// Handles the received Certificate message and moves to the next state.
	/// </summary>
	protected override Tls13Result<NextState> DispatchMessage(CertificateMessage2 message)
	{
		// If the message cannot be handled, the error is returned and no state change takes place.
		var withState = OutcomeExtensions.Map(HandleMessage(message), AttachNextState);
		return OutcomeExtensions.Map(withState, result => new NextState(result.Second));
	}


	private ExtensionValue<HandshakeMessage3, Certificate2> AttachNextState(HandshakeMessage3 handled)
		=> new ExtensionValue<HandshakeMessage3, Certificate2>(handled, StateFactory.CreateNextState(this, StateId.ClientWaitForCertificateVerify, Profile));
}
