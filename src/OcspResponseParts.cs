/*
 * Models an OCSP response (RFC 6960) as ASN.1 nodes. During decoding, Begin checks a node's own
 * tag, CreateNode supplies a node for each child by position, and Finish validates the node and
 * builds derived values. Save writes the node back. ResponseBytes decodes its octet string as a
 * BasicOcspResponse only for the basic response type. BasicOcspResponse keeps the signed
 * ResponseData as raw bytes, checks the signature over them and parses the responder, production
 * time and single responses from them. OcspSingleResponses gathers raw elements and wraps each in
 * an OcspSingleResponse, whose properties read fields from the element on each access.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// OCSPResponseStatus (RFC 6960).
/// </summary>
internal enum OcspResponseStatus
{
	Success = 0,
	MalformedRequest = 1,
	InternalError = 2,
	TryLater = 3,
	/// <summary>
	/// No member has value 4; the numbering goes from 3 to 5.
	/// </summary>
	SignatureRequired = 5,
	Unauthorized = 6,
}

/// <summary>
/// ResponseBytes: SEQUENCE { responseType OBJECT IDENTIFIER, response OCTET STRING }, where the
/// octets hold a BasicOCSPResponse.
/// </summary>
internal class ResponseBytes : IAsn1Node
{
	/// <summary>
	/// Only a responseType equal to this identifier is decoded further. Any other type leaves
	/// Response null.
	/// </summary>
	private const string OidBasicResponse = "1.3.6.1.5.5.7.48.1.1";

	private Asn1Codec _responseType;
	private Asn1OctetString _response;
	private BasicOcspResponse _basicResponse;

	internal ResponseBytes()
	{
	}

	internal ResponseBytes(BasicOcspResponse response)
	{
		if (response == null)
			throw new ArgumentNullException("response");
		_basicResponse = response;
		_responseType = new Asn1Codec(OidBasicResponse);
		// The response is encoded right away, so Save writes the type and octets built here.
		_response = new Asn1OctetString(Asn1Writer.Serialize(response), false);
	}

	/// <summary>
	/// The basic response, or null for another response type.
	/// </summary>
	internal BasicOcspResponse Response { get { return _basicResponse; } }

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		// Position is the child's index within the SEQUENCE: 0 is responseType and 1 is response.
		// Any further child gets no node.
		switch (position)
		{
			case 0:
				_responseType = new Asn1Codec();
				return _responseType;
			case 1:
				_response = new Asn1OctetString();
				return _response;
			default:
				return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
		// Both children are required. The octet string is decoded only here, after the whole
		// SEQUENCE has been read.
		if (_responseType == null || _response == null)
			throw new CryptographicException("Invalid OCSP ResponseBytes.");
		if (_responseType.ObjectIdentifier.Identifier == OidBasicResponse)
		{
			_basicResponse = new BasicOcspResponse();
			Asn1Encoder.Decode(_basicResponse, _response.Value);
		}
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.WriteSequence(_responseType, _response);
	}
}

/// <summary>
/// BasicOCSPResponse: SEQUENCE { tbsResponseData ResponseData, signatureAlgorithm
/// AlgorithmIdentifier, signature BIT STRING, certs [0] EXPLICIT SEQUENCE OF Certificate
/// OPTIONAL }.
/// </summary>
internal partial class BasicOcspResponse : IAsn1Node
{
	/// <summary>
	/// Holds the raw ResponseData. VerifySignature checks the signature over its bytes, and
	/// ReadResponseData parses it.
	/// </summary>
	private Asn1Sequence _tbsResponseData;
	private AlgorithmIdentifier _signatureAlgorithm;
	private SignatureValue _signature;
	private SignerCertificateChain _certificates;

	/// <summary>
	/// These three fields are filled from _tbsResponseData by ReadResponseData during Finish and
	/// keep default values until then.
	/// </summary>
	private ResponderIdentifier _responderId;
	private DateTime _producedAt;
	private OcspSingleResponses _responses;

	internal BasicOcspResponse()
	{
	}

	internal ResponderIdentifier ResponderId { get { return _responderId; } }

	internal AlgorithmIdentifier SignatureAlgorithm { get { return _signatureAlgorithm; } }

	internal DateTime ProducedAt { get { return _producedAt; } }

	internal OcspSingleResponses Responses { get { return _responses; } }

	/// <summary>
	/// Certificates sent with the response (e.g. a delegated signer), or null.
	/// </summary>
	internal IList<CertificateInfo> Certificates { get { return _certificates; } }

	/// <summary>
	/// Verifies the response signature with the signer's public key.
	/// </summary>
	internal bool VerifySignature(CertificateInfo signer)
	{
		if (signer == null)
			throw new ArgumentNullException("signer");

		try
		{
			PublicKeyInfo key = signer.GetPublicKeyInfo();
			string keyOid = key.KeyAlgorithm.Oid.Value;
			SignatureOptions options = new SignatureOptions();
			// The hash algorithm taken from the signature algorithm is set for every key type
			// except the one with this identifier.
			if (keyOid != "1.3.101.112")
				options.HashAlgorithm = _signatureAlgorithm.GetHashingAlgorithmId(true);
			// Keys with either of these two identifiers get the Pkcs signature format.
			if (keyOid == "1.2.840.10045.2.1" || keyOid == "1.2.840.10040.4.1")
				options.Format = SignatureFormat.Pkcs;

			using (AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm())
			{
				algorithm.ImportKey(key);
				return algorithm.VerifyMessage(_tbsResponseData.Data, _signature.Value, options);
			}
		}
		catch (CryptographicException)
		{
			// A CryptographicException counts as a failed check, so a bad key or signature gives
			// false. Other exceptions pass through.
			return false;
		}
	}

	/// <summary>
	/// ResponseData: SEQUENCE { version [0] EXPLICIT DEFAULT v1, responderID, producedAt,
	/// responses SEQUENCE OF SingleResponse, responseExtensions [1] EXPLICIT OPTIONAL }.
	/// </summary>
	private void ReadResponseData()
	{
		Asn1Element data = Asn1Element.Parse(_tbsResponseData.Data);
		int i = 0;
		// version is optional and tagged [0], so the fields after it shift by one when it is
		// present. With a version, responderID is at index 1, producedAt at 2 and responses at 3.
		if (data.Count > 0 && data[0].ContextTag == 0)
			i++;
		// responderID, producedAt and responses must all follow. Extensions after them are not
		// read.
		if (data.Count < i + 3)
			throw new CryptographicException("Invalid OCSP ResponseData.");

		_responderId = new ResponderIdentifier();
		Asn1Encoder.Decode(_responderId, data[i].GetEncoded());

		GeneralizedTimeValue producedAt = new GeneralizedTimeValue();
		Asn1Encoder.Decode(producedAt, data[i + 1].GetEncoded());
		_producedAt = producedAt.Value;

		_responses = new OcspSingleResponses();
		Asn1Encoder.Decode(_responses, data[i + 2].GetEncoded());
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		switch (position)
		{
			case 0:
				_tbsResponseData = new Asn1Sequence();
				return _tbsResponseData;
			case 1:
				_signatureAlgorithm = new AlgorithmIdentifier();
				return _signatureAlgorithm;
			case 2:
				_signature = new SignatureValue();
				return _signature;
			// The optional certs field, tagged [0], arrives under this value rather than a
			// position. The chain is wrapped in a NodeAdapter for decoding.
			case 0x10000:
				_certificates = new SignerCertificateChain(false);
				return new NodeAdapter(_certificates, 0);
			default:
				return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
		// Only certs may be missing. Parsing ResponseData here means the derived properties are
		// set as soon as decoding finishes.
		if (_tbsResponseData == null || _signatureAlgorithm == null || _signature == null)
			throw new CryptographicException("Invalid OCSP BasicOCSPResponse.");
		ReadResponseData();
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		// A missing or empty chain is left out of the output, since certs is optional.
		if (_certificates == null || _certificates.Count == 0)
			writer.WriteSequence(_tbsResponseData, _signatureAlgorithm, _signature);
		else
			writer.WriteSequence(_tbsResponseData, _signatureAlgorithm, _signature, new NodeAdapter(_certificates, 0));
	}
}

/// <summary>
/// ResponderID: CHOICE { byName [1] EXPLICIT Name, byKey [2] EXPLICIT OCTET STRING (SHA-1 of
/// the responder's public key) }.
/// </summary>
internal class ResponderIdentifier : IAsn1Node
{
	/// <summary>
	/// Holds the whole tagged CHOICE, so Name and KeyHash tell the alternative apart by its context
	/// tag.
	/// </summary>
	private Asn1Element _element;

	internal ResponderIdentifier()
	{
	}

	internal ResponderIdentifier(DistinguishedName name)
	{
		if (name == null)
			throw new ArgumentNullException("name");
		// Builds the byName alternative, tag [1], around the encoded name.
		_element = Asn1Element.ContextSpecific(1, true, null, Asn1Element.Parse(name.ToArray()));
	}

	/// <summary>
	/// The responder's name, or null when it is identified by key.
	/// </summary>
	internal DistinguishedName Name
	{
		get { return _element != null && _element.ContextTag == 1 && _element.Count > 0 ? new DistinguishedName(_element[0].GetEncoded()) : null; }
	}

	/// <summary>
	/// The responder's key hash, or null when it is identified by name.
	/// </summary>
	internal byte[] KeyHash
	{
		// Returns the content of the inner element for the byKey alternative, tag [2].
		get { return _element != null && _element.ContextTag == 2 && _element.Count > 0 ? _element[0].Content : null; }
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int tag)
	{
		// Only the byName and byKey tags are accepted. Everything else about the element is then
		// delegated to _element.
		if (type != Asn1Type.Tagged || (tag != 0x10001 && tag != 0x10002))
			throw new CryptographicException("Invalid OCSP ResponderID.");
		_element = new Asn1Element();
		((IAsn1Node)_element).Begin(type, constructed, tag);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int tag)
	{
		return ((IAsn1Node)_element).CreateNode(type, constructed, tag);
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
		((IAsn1Node)_element).GrowNode(buffer, offset, count);
	}

	void IAsn1Node.Finish()
	{
		((IAsn1Node)_element).Finish();
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.Write(_element);
	}
}

/// <summary>
/// Revocation status of one certificate in an OCSP response.
/// </summary>
internal enum OcspCertificateStatus
{
	Good = 0,
	Revoked = 1,
	Unknown = 2,
}

/// <summary>
/// SingleResponse: SEQUENCE { certID CertID, certStatus CertStatus, thisUpdate GeneralizedTime,
/// nextUpdate [0] EXPLICIT GeneralizedTime OPTIONAL, singleExtensions [1] EXPLICIT OPTIONAL }.
/// </summary>
internal class OcspSingleResponse
{
	private readonly Asn1Element _element;

	internal OcspSingleResponse(Asn1Element element)
	{
		// certID, certStatus and thisUpdate must be present. The element is kept as it is, and
		// each property reads its field on access.
		if (element == null || element.Type != Asn1Type.Sequence || element.Count < 3)
			throw new CryptographicException("Invalid OCSP SingleResponse.");
		_element = element;
	}

	internal Asn1Element Element { get { return _element; } }

	/// <summary>
	/// CertID: SEQUENCE { hashAlgorithm, issuerNameHash, issuerKeyHash, serialNumber }.
	/// </summary>
	internal AlgorithmIdentifier HashAlgorithm { get { return AlgorithmIdentifier.Parse(_element[0][0].GetEncoded()); } }
	internal byte[] IssuerNameHash { get { return _element[0][1].Content; } }
	internal byte[] IssuerKeyHash { get { return _element[0][2].Content; } }
	internal byte[] SerialNumber { get { return Asn1Value.ToPositiveIntegerArray(_element[0][3].Content); } }

	internal OcspCertificateStatus Status
	{
		get
		{
			// certStatus is a CHOICE tagged good [0], revoked [1] or unknown [2]. Any other tag
			// also reads as Unknown.
			int tag = _element[1].ContextTag;
			return tag == 0 ? OcspCertificateStatus.Good : tag == 1 ? OcspCertificateStatus.Revoked : OcspCertificateStatus.Unknown;
		}
	}

	internal DateTime ThisUpdate { get { return ReadTime(_element[2]); } }

	internal DateTime? NextUpdate
	{
		get
		{
			// Optional fields start at index 3. nextUpdate is the one tagged [0] with content, and
			// the result is null when it is absent.
			for (int i = 3; i < _element.Count; i++)
			{
				if (_element[i].ContextTag == 0 && _element[i].Count > 0)
					return ReadTime(_element[i][0]);
			}
			return null;
		}
	}

	private static DateTime ReadTime(Asn1Element element)
	{
		GeneralizedTimeValue time = new GeneralizedTimeValue();
		Asn1Encoder.Decode(time, element.GetEncoded());
		return time.Value;
	}
}

/// <summary>
/// The SEQUENCE OF SingleResponse of an OCSP response.
/// </summary>
internal class OcspSingleResponses : IAsn1Node
{
	private readonly List<OcspSingleResponse> _items = new List<OcspSingleResponse>();
	private List<Asn1Element> _incoming;

	internal OcspSingleResponses()
	{
	}

	internal int Count { get { return _items.Count; } }

	internal OcspSingleResponse this[int index] { get { return _items[index]; } }

	internal void Add(OcspSingleResponse response)
	{
		if (response == null)
			throw new ArgumentNullException("response");
		_items.Add(response);
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
		// Clearing here makes decoding into the same object replace earlier items rather than
		// append to them.
		_items.Clear();
		_incoming = new List<Asn1Element>();
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		Asn1Element element = new Asn1Element();
		_incoming.Add(element);
		return element;
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
		// Items are wrapped only after every child has been read. The OcspSingleResponse
		// constructor throws on an invalid entry, so one bad entry fails the whole list.
		foreach (Asn1Element element in _incoming)
			_items.Add(new OcspSingleResponse(element));
		_incoming = null;
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		// The stored elements are written back unchanged.
		List<IAsn1Node> elements = new List<IAsn1Node>();
		foreach (OcspSingleResponse item in _items)
			elements.Add(item.Element);
		writer.WriteSequence(elements);
	}
}

/// <summary>
/// An OCSP extension (same form as a certificate extension).
/// </summary>
internal class OcspExtension : CertificateExtension
{
	internal OcspExtension()
	{
	}

	public OcspExtension(string oid, bool isCritical, byte[] value)
		: base(oid, isCritical, value)
	{
	}
}
