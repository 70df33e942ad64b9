using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// List enumerating certificates that are being requested.
/// </summary>
internal class OcspRequestListNode : Asn1Collection<OcspRequestEntry>, IAsn1Node
{
	public OcspRequestListNode()
		: base(Asn1Type.Sequence)
	{
	}

	/// <summary>
	/// Every child, whatever its tag, becomes a new entry appended in document order.
	/// </summary>
	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		var request = new OcspRequestEntry();
		Items.Add(request);
		return request;
	}
}
