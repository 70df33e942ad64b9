/*
 * Builds the to-be-signed data of an OCSP basic response (responder named by distinguished name,
 * production time, single responses and optional extensions), DER-encodes it once and signs
 * exactly those bytes, keeping the encoding, the algorithm and the signature in the object's
 * fields.
 */
using System;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal partial class BasicOcspResponse
{
	/// <summary>
	/// Creates and signs a response identified by the responder's name.
	/// </summary>
	internal BasicOcspResponse(SignatureProvider signer, DistinguishedName responderName, DateTime producedAt, OcspSingleResponses responses, OcspExtension[] extensions)
	{
		if (signer == null)
			throw new ArgumentNullException("signer");
		if (responderName == null)
			throw new ArgumentNullException("responderName");
		if (responses == null)
			throw new ArgumentNullException("responses");

		_responderId = new ResponderIdentifier(responderName);
		_producedAt = new GeneralizedTimeValue(producedAt, Asn1Type.GeneralizedTime).Value;
		_responses = responses;

		Asn1Element data = Asn1Element.Sequence(
			Asn1Element.Parse(Asn1Writer.Serialize(_responderId)),
			Asn1Element.Parse(Asn1Writer.Serialize(new GeneralizedTimeValue(producedAt, Asn1Type.GeneralizedTime))),
			Asn1Element.Parse(Asn1Writer.Serialize(responses)));
		// A null or empty array leaves the extensions element out altogether instead of encoding
		// an empty list.
		if (extensions != null && extensions.Length > 0)
		{
			Asn1Element list = Asn1Element.Sequence();
			foreach (OcspExtension extension in extensions)
				list.Children.Add(Asn1Element.Parse(Asn1Writer.Serialize(extension)));
			data.Children.Add(Asn1Element.ContextSpecific(1, true, null, list));
		}

		// The encoding is stored and signed as it is, so the kept data and the signature cover the
		// same bytes.
		byte[] tbs = data.GetEncoded();
		_tbsResponseData = new Asn1Sequence(tbs);
		_signatureAlgorithm = signer.SignatureAlgorithmIdentifier;
		_signature = new SignatureValue(signer.ComputeSignature(tbs), 0);
	}
}
