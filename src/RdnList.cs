using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Set of attributes forming a relative distinguished name.
/// </summary>
internal class RdnList : Asn1Collection<BinaryAttribute>, IAsn1Node
{
	internal RdnList()
		: base(Asn1Type.Set)
	{
	}

	/// <summary>
	/// IAsn1Node implementation
	/// </summary>
	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		// Every child becomes a new attribute, appended in reading order, with no type check at
		// this level.
		BinaryAttribute attribute = new BinaryAttribute();
		Items.Add(attribute);
		return attribute;
	}
}
