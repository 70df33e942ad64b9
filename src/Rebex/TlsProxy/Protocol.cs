namespace Rebex.TlsProxy
{
	/// <summary>
	/// Protocol of a tunnel endpoint. The built-in protocols are single bits, so a group can OR its
	/// definitions' protocols to find a mismatch; values of 100 and above are custom protocols.
	/// </summary>
	public enum Protocol
	{
		Plain = 1,
		TLS = 2,
		SMTPE = 4,
		HTTP = 8,
		HTTPS = 16,
		/// <summary>The service memory endpoint's protocol (a custom one).</summary>
		Trunk = 101,
		Provider = Trunk,
	}
}
