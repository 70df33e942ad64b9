/*
 * One relative distinguished name, built either from strings or by a decoder through IAsn1Node.
 * CreateNode sends tag 65536 to an AttributeTypeAndValue and tags 65537 and 65538 to two
 * sequences, wrapping each in a NodeAdapter with index 0, 1 or 2. Save writes only the attribute
 * part. Value, Attribute and GetValues return null when there is no attribute part.
 */
using System;
using Rebex.Security.Cryptography.Asn1;

public class RelativeDistinguishedName : IAsn1Node
{
	private AttributeTypeAndValue _attributeTypeAndValue;

	private Asn1Sequence _sequence1;

	private Asn1Sequence _sequence2;

	public string Value => _attributeTypeAndValue?.Value;

	internal DistinguishedName Attribute => _attributeTypeAndValue?.AttributeNode;

	public string[] GetValues()
	{
		if (_attributeTypeAndValue != null)
		{
			return _attributeTypeAndValue.ReadValues();
		}
		return null;
	}

	internal RelativeDistinguishedName()
	{
	}

	public RelativeDistinguishedName(string value)
		: this(value, (string[])null)
	{
	}

	/// <summary>
	/// The first string goes through the Value setter, which starts a fresh collection. Each
	/// further string is appended with AddValue, and a null array adds nothing.
	/// </summary>
	public RelativeDistinguishedName(string value, params string[] values)
	{
		_attributeTypeAndValue = new AttributeTypeAndValue();
		_attributeTypeAndValue.Value = value;
		if (values == null)
		{
			return;
		}
		foreach (string text in values)
		{
			_attributeTypeAndValue.AddValue(text);
		}
	}

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Encoder.vja(Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
		case 65536:
			_attributeTypeAndValue = new AttributeTypeAndValue();
			return new NodeAdapter(_attributeTypeAndValue, 0);
		case 65537:
			_sequence1 = new Asn1Sequence();
			return new NodeAdapter(_sequence1, 1);
		case 65538:
			_sequence2 = new Asn1Sequence();
			return new NodeAdapter(_sequence2, 2);
		default:
			return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.tsn(new IAsn1Node[] { new NodeAdapter(_attributeTypeAndValue, 0) });
	}
}
