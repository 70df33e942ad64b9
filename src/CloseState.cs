/// <summary>
/// Represents the closing state of the handshake.
/// </summary>
internal class CloseState : HandshakeConnectionState
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CloseState"/> class.
	/// </summary>
	public CloseState(HandshakeContext3 context, HandshakeConnectionState next, MessageSerializer serializer)
		: base(context, serializer, next, StateId.Closed)
	{
	}
}
