/*
 * ASN.1 collection of certificates, encoded as a SET by default or a SEQUENCE on request, which
 * adds one CertificateInfo per decoded child node.
 */
using Rebex.Security.Cryptography.Asn1;

internal class SignerCertificateChain : Asn1Collection<CertificateInfo>, IAsn1Node
{
	public SignerCertificateChain()
		: base(Asn1Type.Set)
	{
	}

	internal SignerCertificateChain(bool isSet)
		: base(isSet ? Asn1Type.Set : Asn1Type.Sequence)
	{
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		CertificateInfo node = new CertificateInfo();
		Items.Add(node);
		return node;
	}

	/// <summary>
	/// Matches by exact raw encoding rather than by reference, checking each item in order; null
	/// yields false.
	/// </summary>
	internal bool ContainsData(CertificateInfo certificate)
	{
		if (certificate == null)
			return false;

		byte[] rawData = certificate.GetRawData();
		for (int i = 0; i < Count; i++)
		{
			if (Asn1Value.ArraysEqual(rawData, this[i].GetRawData()))
				return true;
		}

		return false;
	}
}
