using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Sequence of relative distinguished name lists.
/// </summary>
internal class DnList : Asn1Collection<RdnList>, IAsn1Node
{
	internal DnList()
		: base(Asn1Type.Sequence)
	{
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		// Each child becomes a new RdnList, appended in the order it is read.
		RdnList list = new RdnList();
		Items.Add(list);
		return list;
	}
}
