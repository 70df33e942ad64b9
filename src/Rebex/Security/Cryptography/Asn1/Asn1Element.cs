/*
 * Builds or parses ASN.1 elements as a tree that keeps each element's type, tag, constructed flag,
 * content octets and children. Parse hands the root to Asn1Encoder.Decode, which drives the
 * IAsn1Node methods: Begin sets the header fields, CreateNode appends an empty child, GrowNode
 * buffers content and Finish stores it. Saving through Asn1Writer writes constructed elements from
 * their children and all others from Content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// Generic ASN.1 element tree: each element keeps its type, tag, content octets and, when
	/// constructed, its child elements. Used where a structure is read or built without a node
	/// class of its own.
	/// </summary>
	internal sealed class Asn1Element : IAsn1Node
	{
		private MemoryStream _incoming;

		public Asn1Element()
		{
		}

		private Asn1Element(Asn1Type type, int tag, bool constructed, byte[] content, List<Asn1Element> children)
		{
			Type = type;
			Tag = tag;
			IsConstructed = constructed;
			Content = content;
			// A null child list becomes empty, so Count and the Save loop work on builders made
			// without children.
			Children = children ?? new List<Asn1Element>();
		}

		public Asn1Type Type { get; private set; }

		/// <summary>
		/// 65536 * class + number for tagged elements (see <see cref="Asn1Encoder"/>).
		/// </summary>
		public int Tag { get; private set; }

		public bool IsConstructed { get; private set; }

		public byte[] Content { get; private set; }

		public List<Asn1Element> Children { get; private set; } = new List<Asn1Element>();

		/// <summary>
		/// Context-specific tag number, or -1 for other elements.
		/// </summary>
		public int ContextTag { get { return Type == Asn1Type.Tagged && (Tag >> 16) == 1 ? Tag & 0xFFFF : -1; } }

		public Asn1Element this[int index] { get { return Children[index]; } }

		public int Count { get { return Children.Count; } }

		public static Asn1Element Parse(byte[] der)
		{
			Asn1Element e = new Asn1Element();
			Asn1Encoder.Decode(e, der);
			return e;
		}

		#region Builders

		public static Asn1Element Primitive(Asn1Type type, byte[] content)
		{
			return new Asn1Element(type, 0, false, content ?? new byte[0], null);
		}

		public static Asn1Element Constructed(Asn1Type type, params Asn1Element[] children)
		{
			return new Asn1Element(type, 0, true, null, new List<Asn1Element>(children));
		}

		public static Asn1Element Sequence(params Asn1Element[] children)
		{
			return Constructed(Asn1Type.Sequence, children);
		}

		public static Asn1Element Integer(long value)
		{
			// Content is the minimal big-endian two's-complement form that DER INTEGER needs; for
			// example, 128 gives 0x00 0x80.
			return Primitive(Asn1Type.Integer, new System.Numerics.BigInteger(value).ToByteArray(false, true));
		}

		public static Asn1Element OctetString(byte[] value)
		{
			return Primitive(Asn1Type.OctetString, value);
		}

		public static Asn1Element Oid(string oid)
		{
			return Primitive(Asn1Type.Oid, Asn1Codec.jao(oid));
		}

		public static Asn1Element Null()
		{
			return Primitive(Asn1Type.Null, new byte[0]);
		}

		public static Asn1Element BitString(byte[] value)
		{
			// The leading zero octet states that no bits of the last byte are unused.
			byte[] content = new byte[value.Length + 1];
			Buffer.BlockCopy(value, 0, content, 1, value.Length);
			return Primitive(Asn1Type.BitString, content);
		}

		/// <summary>
		/// An already encoded element, kept as parsed.
		/// </summary>
		public static Asn1Element FromEncoded(byte[] der)
		{
			return Parse(der);
		}

		/// <summary>
		/// Context-specific tagged element holding the children (explicit) or the content
		/// (implicit primitive).
		/// </summary>
		public static Asn1Element ContextSpecific(int number, bool constructed, byte[] content, params Asn1Element[] children)
		{
			// Tag 0x10000 + number puts the element in class 1, matching ContextTag and the
			// decoder's numbering.
			return new Asn1Element(Asn1Type.Tagged, 0x10000 + number, constructed, content, new List<Asn1Element>(children));
		}

		#endregion

		#region Values

		public string OidValue
		{
			get
			{
				Expect(Asn1Type.Oid);
				return Asn1Codec.DecodeContent(Content);
			}
		}

		/// <summary>
		/// BIT STRING bytes without the unused-bits octet.
		/// </summary>
		public byte[] BitStringValue
		{
			get
			{
				Expect(Asn1Type.BitString);
				// Content needs at least the unused-bits octet, and that octet is stripped from
				// the result.
				if (Content.Length == 0)
					throw new CryptographicException("Invalid bit string.");
				byte[] result = new byte[Content.Length - 1];
				Buffer.BlockCopy(Content, 1, result, 0, result.Length);
				return result;
			}
		}

		public int IntValue
		{
			get
			{
				Expect(Asn1Type.Integer);
				// Reads Content as signed big-endian. The cast to int throws OverflowException
				// when the value does not fit in 32 bits.
				return (int)new System.Numerics.BigInteger(Content, false, true);
			}
		}

		public void Expect(Asn1Type type)
		{
			if (Type != type)
				throw new CryptographicException(string.Format("Unexpected ASN.1 element: {0} instead of {1}.", Type, type));
		}

		public byte[] GetEncoded()
		{
			return Asn1Writer.Serialize(this);
		}

		#endregion

		#region IAsn1Node

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int tag)
		{
			Type = type;
			// For universal elements the decoder passes the child's index as tag. The index is not
			// kept, so Tag stays 0, as the builders set it.
			Tag = type == Asn1Type.Tagged ? tag : 0;
			IsConstructed = constructed;
			_incoming = new MemoryStream();
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int tag)
		{
			Asn1Element child = new Asn1Element();
			Children.Add(child);
			return child;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
			// For a constructed element this also receives the children's encodings, so the
			// Content of a parsed constructed element holds their bytes.
			_incoming.Write(buffer, offset, count);
		}

		void IAsn1Node.Finish()
		{
			Content = _incoming.ToArray();
			_incoming = null;
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			int tagClass = Type == Asn1Type.Tagged ? Tag >> 16 : 0;
			// Universal elements use their type value as tag number; this round-trips because the
			// decoder casts the tag number straight to Asn1Type.
			int number = Type == Asn1Type.Tagged ? Tag & 0xFFFF : (int)Type;
			byte[] content;
			// A constructed element with children is written from its children, re-encoding each,
			// so edits to Children show up in the output. Otherwise Content is written, or nothing
			// if it is null.
			if (IsConstructed && Children.Count > 0)
			{
				MemoryStream ms = new MemoryStream();
				foreach (Asn1Element child in Children)
				{
					byte[] part = Asn1Writer.Serialize(child);
					ms.Write(part, 0, part.Length);
				}
				content = ms.ToArray();
			}
			else
			{
				content = Content ?? new byte[0];
			}
			writer.WriteElement(tagClass, IsConstructed, number, content);
		}

		#endregion
	}
}
