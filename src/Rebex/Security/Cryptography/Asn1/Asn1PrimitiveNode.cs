using System;
using System.IO;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// Base of the primitive ASN.1 value nodes: checks the tag, collects the content octets and
	/// writes them back under the same universal tag.
	/// </summary>
	public abstract class Asn1PrimitiveNode : IAsn1Node
	{
		private readonly Asn1Type _type;
		private MemoryStream _incoming;
		private byte[] _content;

		internal Asn1PrimitiveNode(Asn1Type type)
		{
			_type = type;
		}

		internal Asn1Type NodeType { get { return _type; } }

		/// <summary>
		/// The content octets (without tag and length).
		/// </summary>
		internal byte[] ContentOctets
		{
			get { return _content; }
			set { _content = value; }
		}

		internal virtual void CheckType(Asn1Type type, bool isConstructed)
		{
			Asn1Encoder.CheckExpected(_type, type, isConstructed);
			if (isConstructed)
				throw new System.Security.Cryptography.CryptographicException("Unexpected constructed ASN.1 " + type + ".");
		}

		void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int tag)
		{
			CheckType(type, isConstructed);
			_incoming = new MemoryStream();
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
		{
			return null;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
			if (_incoming == null)
				_incoming = new MemoryStream();
			_incoming.Write(buffer, offset, count);
		}

		void IAsn1Node.Finish()
		{
			_content = _incoming != null ? _incoming.ToArray() : new byte[0];
			_incoming = null;
			OnDecoded();
		}

		/// <summary>
		/// Called when the content octets of a decoded element are complete.
		/// </summary>
		internal virtual void OnDecoded()
		{
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			writer.WritePrimitive(_type, _content ?? new byte[0]);
		}

		/// <summary>
		/// Returns the DER encoding of this element.
		/// </summary>
		public byte[] GetEncoded()
		{
			return Asn1Writer.Serialize(this);
		}
	}
}
