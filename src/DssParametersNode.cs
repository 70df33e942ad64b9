/*
 * Reads and writes DSA domain parameters as a SEQUENCE of three INTEGERs, p, q and g, and turns
 * them into DSAParameters. ParseDsaParameters decodes the bytes into a new node, whose CreateNode
 * returns its preallocated value nodes by position. Finish throws unless a third element was
 * reached. The caller then receives P, Q and G together with a J derived from them.
 */
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

/*
	RFC 5280 - Internet X.509 Public Key Infrastructure Certificate and Certificate Revocation List (CRL) Profile

	7.3.3.  Dss-Parms
	The following ASN.1 structure MAY be used to explicitly identify the
	domain parameters of a DSA public key.
	Dss-Parms ::= SEQUENCE {
	  p             INTEGER,
	  q             INTEGER,
	  g             INTEGER
	}
*/

internal class DssParametersNode : IAsn1Node
{
	/// <summary>
	/// Set only when the decoder asks for the third element, so fewer than three INTEGERs leave it
	/// false.
	/// </summary>
	private bool _complete;
	private readonly Asn1Value _p = new Asn1Value();
	private readonly Asn1Value _q = new Asn1Value();
	private readonly Asn1Value _g = new Asn1Value();

	internal DssParametersNode()
	{
	}

	// P, Q, G
	internal DssParametersNode(Asn1Value p, Asn1Value q, Asn1Value g)
	{
		// The constructor swaps in the caller's value nodes, replacing the empty ones created by
		// the field initializers.
		_p = p;
		_q = q;
		_g = g;
	}

	public DSAParameters ToDsaParameters()
	{
		DSAParameters parameters = new DSAParameters();
		// Each INTEGER's content goes through ToPositiveIntegerArray before it is stored.
		parameters.P = Asn1Value.ToPositiveIntegerArray(_p.Content);
		parameters.Q = Asn1Value.ToPositiveIntegerArray(_q.Content);
		parameters.G = Asn1Value.ToPositiveIntegerArray(_g.Content);
		return parameters;
	}

	#region Asn1 parser implementation

	void IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int nodeIndex)
	{
		Asn1Encoder.CheckExpected(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
	}
	IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int nodeIndex)
	{
		switch (nodeIndex)
		{
			case 0:
				return _p;
			case 1:
				return _q;
			case 2:
				// Reaching index 2 is taken as proof that p, q and g are all present.
				_complete = true;
				return _g;
			default:
				return null;
		}
	}
	void IAsn1Node.GrowNode(byte[] data, int offset, int count)
	{ }
	void IAsn1Node.Finish()
	{
		if (!_complete)
			throw new CryptographicException("Invalid DssParms.");
	}

	#endregion

	#region ASN encoder

	public void Save(Asn1Writer output)
	{
		output.WriteSequence(new IAsn1Node[] { _p, _q, _g });
	}

	#endregion

	internal static DSAParameters ParseDsaParameters(byte[] data)
	{
		BigNumber filter;
		DssParametersNode dssParams = new DssParametersNode();
		Asn1Encoder.DecodeData(dssParams, data);

		DSAParameters parameters = dssParams.ToDsaParameters();

		// J is (P − 1) / Q computed with BigNumber division. For example, P = 23 and Q = 11 give
		// (23 − 1) / 11 = 2.
		filter = ((BigNumber.FromByteArray(parameters.P) - (BigNumber)1) / BigNumber.FromByteArray(parameters.Q));
		parameters.J = filter.ToByteArray(false);

		return parameters;
	}
}
