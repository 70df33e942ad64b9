/*
 * Wraps a node in a context-specific tag for decoding and encoding. NodeAdapter handles explicit
 * tags: it expects one constructed tagged element, passes its only child to the inner node, and
 * saves the inner node nested inside [tag]. TaggedNode handles implicit tags: it forwards all
 * decoding calls to the inner node, and on saving replaces the inner node's own identifier with
 * [tag].
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// Explicit context-specific tag around a node: [tag] { node }.
	/// </summary>
	internal class NodeAdapter : IAsn1Node
	{
		private readonly IAsn1Node _inner;
		private readonly int _tag;
		/// <summary>
		/// Set by the first child, so that a second child, or none at all, can be rejected.
		/// </summary>
		private bool _seen;

		public NodeAdapter(IAsn1Node inner, int tag)
		{
			if (inner == null)
				throw new ArgumentNullException("inner");
			_inner = inner;
			_tag = tag;
		}

		internal IAsn1Node Inner { get { return _inner; } }

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int tag)
		{
			if (type != Asn1Type.Tagged || !constructed)
				throw new CryptographicException("Unexpected ASN.1 element: " + type + " instead of explicitly tagged element.");
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int tag)
		{
			if (_seen)
				throw new CryptographicException("Explicitly tagged element holds more than one element.");
			_seen = true;
			return _inner;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.Finish()
		{
			if (!_seen)
				throw new CryptographicException("Explicitly tagged element is empty.");
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			writer.WriteExplicit(_tag, _inner);
		}
	}

	/// <summary>
	/// Explicitly tagged optional element.
	/// </summary>
	internal class OptionalTagWrapper : NodeAdapter
	{
		public OptionalTagWrapper(IAsn1Node inner, int tag)
			: base(inner, tag)
		{
		}
	}

	/// <summary>
	/// Implicit context-specific tag: the node's own tag of the given type is replaced by [tag].
	/// </summary>
	internal class TaggedNode : IAsn1Node
	{
		private readonly IAsn1Node _inner;
		private readonly int _tag;
		private readonly Asn1Type _type;

		public TaggedNode(IAsn1Node inner, int tag, Asn1Type type)
		{
			if (inner == null)
				throw new ArgumentNullException("inner");
			_inner = inner;
			_tag = tag;
			_type = type;
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int tag)
		{
			if (type != Asn1Type.Tagged)
				throw new CryptographicException("Unexpected ASN.1 element: " + type + " instead of tagged element.");
			// The inner node is told the universal type it expects (for example OctetString for
			// [0] IMPLICIT OCTET STRING), so its own type check passes even though the element
			// arrived as Tagged.
			_inner.Begin(_type, constructed, tag);
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int tag)
		{
			return _inner.CreateNode(type, constructed, tag);
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
			_inner.GrowNode(buffer, offset, count);
		}

		void IAsn1Node.Finish()
		{
			_inner.Finish();
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			// Only the identifier octets change; the constructed bit, length and content of the
			// inner encoding are kept.
			writer.WriteImplicit(_tag, _inner);
		}
	}
}
