/*
 * Holds one attribute value, either as a value collection or as a raw sequence, and implements
 * IAsn1Node so a decoder can fill it and a writer can save it. Begin uses the tag to choose which
 * holder becomes _current. CreateNode, GrowNode and Finish then forward to that holder. Setting
 * Value or calling AddValue clears _set, so a later Save takes the collection branch.
 */
using System;
using Rebex.Security.Cryptography.Asn1;

internal class AttributeTypeAndValue : IAsn1Node
{
	private ValueCollection2 _values;

	private Asn1Sequence _set;

	private IAsn1Node _current;

	public string Value
	{
		get
		{
			if (_values != null)
			{
				// An empty collection yields null, not an empty string.
				string[] array = _values.mri(ValueKeys.prv);
				if (array.Length == 0)
				{
					return null;
				}
				return array[0];
			}
			return null;
		}
		set
		{
			_set = null;
			_values = new ValueCollection2();
			_values.mrg(value, ValueKeys.prv);
		}
	}

	public void AddValue(string value)
	{
		_set = null;
		if (_values == null)
		{
			_values = new ValueCollection2();
		}
		_values.mrg(value, ValueKeys.prv);
	}

	public string[] ReadValues()
	{
		if (_values != null)
		{
			return _values.mri(ValueKeys.prv);
		}
		return null;
	}

	internal DistinguishedName AttributeNode
	{
		get
		{
			if (_values != null)
			{
				DistinguishedName[] array = _values.mrj();
				if (array.Length == 0)
				{
					return null;
				}
				return array[0];
			}
			return null;
		}
	}

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Encoder.vja(Asn1Type.Tagged, type, isConstructed);
		// Any tag other than 65536 or 65537 throws. Begin must therefore succeed before
		// CreateNode, GrowNode or Finish, which all dereference _current.
		if (tag == 65536)
		{
			_values = new ValueCollection2();
			_current = _values;
			type = Asn1Type.Sequence;
		}
		else if (tag == 65537)
		{
			_set = new Asn1Sequence();
			_current = _set;
			type = Asn1Type.Set;
		}
		else
		{
			throw new Exception();
		}
		_current.Begin(type, isConstructed, tag);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		return _current.CreateNode(type, isConstructed, tag);
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
		_current.GrowNode(buffer, offset, count);
	}

	void IAsn1Node.Finish()
	{
		_current.Finish();
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		if (_values != null)
		{
			// Index 0 pairs with tag 65536 in Begin, and index 1 with tag 65537.
			writer.tsq(0, _values);
		}
		else
		{
			writer.tsq(1, _set);
		}
	}
}
