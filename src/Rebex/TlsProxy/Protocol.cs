namespace Rebex.TlsProxy
{
	/// <summary>
	/// Protocol of a tunnel endpoint. Plain is the default value (an endpoint built without an
	/// inbound protocol, such as the service memory endpoint, is plain); the others are single bits,
	/// so a group can OR its definitions' protocols to find a mismatch. Values of 100 and above are
	/// custom protocols.
	/// </summary>
	public enum Protocol
	{
		Plain = 0,
		TLS = 1,
		SMTPE = 2,
		HTTP = 4,
		HTTPS = 8,
		/// <summary>The service memory endpoint's protocol (a custom one, ResultCode.MemoryPort).</summary>
		Trunk = 101,
		Provider = Trunk,
	}
}
