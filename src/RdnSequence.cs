/// <summary>
/// Collects RDNs while decoding a sequence. CreateNode ignores type and tag, adds a new
/// RelativeDistinguishedName for every child, and returns it for filling.
/// </summary>
public class RdnSequence : Asn1Collection<RelativeDistinguishedName>, IAsn1Node
{
	public RdnSequence()
		: base(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence)
	{
	}

	IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int tag)
	{
		RelativeDistinguishedName item = new RelativeDistinguishedName();
		imi.Add(item);
		return item;
	}

	void IAsn1Node.Finish()
	{
	}
}
