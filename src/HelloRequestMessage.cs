/// <summary>
/// A handshake message with no body: Length is the 4-byte header alone, so CopyTo writes the type
/// and a zero body length.
/// </summary>
internal class HelloRequestMessage : HandshakeMessage2 {
	public override int Length {
		get { return 4; }
	}

	public override void CopyTo(byte[] array, int index) {
		base.CopyTo(array, index);
	}

	public HelloRequestMessage(byte[] buffer, int offset, int length)
		: base(Rebex.Net.HandshakeType.HelloRequest) { }

	public HelloRequestMessage()
		: base(Rebex.Net.HandshakeType.HelloRequest) { }
}
