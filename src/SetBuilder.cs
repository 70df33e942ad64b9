/*
 * Holds an ASN.1 Set of SetElement items: decoding adds a new element for every child regardless
 * of tag, Finish calls isr on each, and Clone fills a new builder by adding each enumerated item.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

internal class SetBuilder : Asn1Collection<SetElement>, IAsn1Node
{
	internal SetBuilder() : base(Asn1Type.Set)
	{
	}

	internal SetBuilder Clone()
	{
		SetBuilder clone = new SetBuilder();
		using (IEnumerator<SetElement> enumerator = GetItemEnumerator())
		{
			while (enumerator.MoveNext())
			{
				clone.Add(enumerator.Current);
			}
		}

		return clone;
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		SetElement item = new SetElement();
		Items.Add(item);
		return item;
	}

	void IAsn1Node.Finish()
	{
		for (int i = 0; i < Count; i++)
		{
			this[i].isr();
		}
	}
}
