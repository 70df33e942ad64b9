/// <summary>
/// Decides whether the handshake state machine may move from one state to another on a message.
/// </summary>
internal interface Reserved
{
	bool IsValid(Certificate2 first, Certificate2 second, HandshakeMessage3 message);
}
