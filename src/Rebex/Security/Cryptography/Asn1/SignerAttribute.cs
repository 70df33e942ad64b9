/*
 * Reads and writes a PKCS attribute, which holds an object identifier followed by a SET of encoded
 * values. While decoding, Begin requires a SEQUENCE, CreateNode hands out the identifier node and
 * then the values node by position, and Finish requires that both were read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// PKCS attribute: SEQUENCE { type OBJECT IDENTIFIER, values SET OF ANY }.
	/// </summary>
	internal class SignerAttribute : IAsn1Node
	{
		private Asn1Codec _type;
		private Asn1Element _values;

		public SignerAttribute()
		{
		}

		/// <summary>
		/// Creates an attribute with encoded values (each a complete DER element).
		/// </summary>
		public SignerAttribute(ObjectIdentifier type, byte[][] values)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			if (values == null)
				throw new ArgumentNullException("values");
			_type = new Asn1Codec(type);
			// Each value must already be a complete DER element; it is parsed so it can be placed
			// inside the SET.
			Asn1Element[] items = new Asn1Element[values.Length];
			for (int i = 0; i < values.Length; i++)
				items[i] = Asn1Element.Parse(values[i]);
			_values = Asn1Element.Constructed(Asn1Type.Set, items);
		}

		public Oid Oid { get { return new Oid(_type.ObjectIdentifier.Identifier); } }

		/// <summary>
		/// The encoded values.
		/// </summary>
		public byte[][] Values
		{
			get
			{
				List<byte[]> result = new List<byte[]>();
				// Each value is re-encoded as a complete element, tag included.
				foreach (Asn1Element value in _values.Children)
					result.Add(value.GetEncoded());
				return result.ToArray();
			}
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
		{
			Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
		{
			// A third element in the SEQUENCE is rejected.
			switch (position)
			{
				case 0:
					_type = new Asn1Codec();
					return _type;
				case 1:
					_values = new Asn1Element();
					return _values;
				default:
					throw new CryptographicException("Invalid attribute.");
			}
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.Finish()
		{
			if (_type == null || _values == null)
				throw new CryptographicException("Invalid attribute.");
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			writer.WriteSequence(_type, _values);
		}
	}
}
