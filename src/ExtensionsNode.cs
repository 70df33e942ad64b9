/*
 * Reads and writes an ASN.1 Sequence of up to six context-tagged members: a header, a value, and
 * four boolean flags. Begin hands the expected Sequence type and the actual type to
 * Asn1Encoder.vja. During decoding, CreateNode allocates the field matching each child tag and
 * returns a wrapper that reads into it, and unknown tags yield null. Save writes whichever fields
 * are set in context order 0 through 5, so a decoded node re-encodes only the members that were
 * present.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.IO;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

internal class ExtensionsNode : IAsn1Node
{
	private AttributeTypeAndValue header;

	private Asn1Boolean nonceFlag;

	private Asn1Boolean signatureFlag;

	private SignatureValue value;

	private Asn1Boolean extensionsFlag;

	private Asn1Boolean criticalFlag;

	public AttributeTypeAndValue Header => header;

	/// <summary>
	/// Each flag reads false both when its member is absent and when rdw returns false, so absence
	/// and an explicit false look the same to callers.
	/// </summary>
	public bool HasNonce => nonceFlag != null && nonceFlag.rdw();

	public bool HasSignature => signatureFlag != null && signatureFlag.rdw();

	public bool HasExtensions => extensionsFlag != null && extensionsFlag.rdw();

	public bool HasCriticalFlag => criticalFlag != null && criticalFlag.rdw();

	/// <summary>
	/// Null when no tag-3 member was decoded; otherwise the result of cqt is cast to ParsedResult,
	/// which throws InvalidCastException if cqt returns a non-null object of another type.
	/// </summary>
	public ParsedResult ParsedValue => value == null ? null : (ParsedResult)value.cqt();

	void IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Encoder.vja(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
		// Child tags 65536 through 65541 pair with context numbers 0 through 5; the boolean flags
		// go through OptionalTagWrapper while header and value go through NodeAdapter.
		case 65536:
			header = new AttributeTypeAndValue();
			return new NodeAdapter(header, 0);
		case 65537:
			nonceFlag = new Asn1Boolean();
			return new OptionalTagWrapper(nonceFlag, 1);
		case 65538:
			signatureFlag = new Asn1Boolean();
			return new OptionalTagWrapper(signatureFlag, 2);
		case 65539:
			value = new SignatureValue();
			return new NodeAdapter(value, 3);
		case 65540:
			extensionsFlag = new Asn1Boolean();
			return new OptionalTagWrapper(extensionsFlag, 4);
		case 65541:
			criticalFlag = new Asn1Boolean();
			return new OptionalTagWrapper(criticalFlag, 5);
		default:
			return null;
		}
	}

	void IAsn1Node.Finish()
	{
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		if (header != null)
		{
			writer.tsr(0, header);
		}

		if (nonceFlag != null)
		{
			writer.tsr(1, nonceFlag);
		}

		if (signatureFlag != null)
		{
			writer.tsr(2, signatureFlag);
		}

		if (value != null)
		{
			writer.tsr(3, value);
		}

		if (extensionsFlag != null)
		{
			writer.tsr(4, extensionsFlag);
		}

		if (criticalFlag != null)
		{
			writer.tsr(5, criticalFlag);
		}
	}
}
