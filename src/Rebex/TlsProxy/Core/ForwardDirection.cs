namespace Rebex.TlsProxy.Core
{
	/// <summary>
	/// Direction of a tunnel's forwarding loop: the tunnel read from (First), the tunnel written to
	/// (Second) and the label of the flow (Third).
	/// </summary>
	internal sealed class ForwardDirection
	{
		public static readonly ForwardDirection Incoming = new ForwardDirection("inbound", "outbound", "IN ==> OUT");
		public static readonly ForwardDirection Outgoing = new ForwardDirection("outbound", "inbound", "IN <== OUT");

		private ForwardDirection(string first, string second, string third)
		{
			First = first;
			Second = second;
			Third = third;
		}

		public string First { get; }

		public string Second { get; }

		public string Third { get; }

		public override string ToString() => Third;
	}
}
