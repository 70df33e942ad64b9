using System;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// An ASN.1 element kept as its complete encoding (tag, length and content), whatever its type.
	/// </summary>
	internal class Asn1Sequence : IAsn1Node
	{
		private byte[] _data;
		private int _tagClass;
		private int _number;
		private bool _constructed;
		private MemoryStream _incoming;

		public Asn1Sequence()
		{
		}

		/// <summary>
		/// Wraps an encoded element.
		/// </summary>
		public Asn1Sequence(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			_data = data;
		}

		/// <summary>
		/// The complete encoding of the element.
		/// </summary>
		public byte[] Data { get { return _data; } }
		public byte[] Content { get { return _data; } }
		internal byte[] tuc { get { return _data; } }

		/// <summary>
		/// Decodes the kept element into another node.
		/// </summary>
		internal void DecodeInto(IAsn1Node node)
		{
			Asn1Encoder.Decode(node, _data);
		}

		public virtual void Begin(Asn1Type type, bool constructed, int tag)
		{
			_constructed = constructed;
			if (type == Asn1Type.Tagged)
			{
				_tagClass = tag >> 16;
				_number = tag & 0xFFFF;
			}
			else
			{
				_tagClass = 0;
				_number = (int)type;
			}
			_incoming = new MemoryStream();
		}

		public virtual IAsn1Node CreateNode(Asn1Type type, bool constructed, int tag)
		{
			// the content was already taken whole by GrowNode
			return null;
		}

		public virtual void GrowNode(byte[] buffer, int offset, int count)
		{
			_incoming.Write(buffer, offset, count);
		}

		public virtual void Finish()
		{
			byte[] content = _incoming.ToArray();
			_incoming = null;
			MemoryStream ms = new MemoryStream(content.Length + 6);
			Asn1Writer.WriteIdentifier(ms, _tagClass, _constructed, _number);
			Asn1Writer.WriteLength(ms, content.Length);
			ms.Write(content, 0, content.Length);
			_data = ms.ToArray();
		}

		public virtual void Save(Asn1Writer writer)
		{
			if (_data == null)
				throw new CryptographicException("ASN.1 element is empty.");
			writer.WriteRaw(_data);
		}
	}

	/// <summary>
	/// One element of a SET, kept as its encoding.
	/// </summary>
	internal class SetElement : Asn1Sequence
	{
		public SetElement()
		{
		}

		public SetElement(byte[] data)
			: base(data)
		{
		}

		/// <summary>
		/// Checks that the element was read completely.
		/// </summary>
		internal void isr()
		{
			if (Data == null)
				throw new CryptographicException("SET element is empty.");
		}
	}

	/// <summary>
	/// A parsed value kept as bytes.
	/// </summary>
	public class ParsedResult
	{
		private readonly byte[] _data;

		public ParsedResult(byte[] data)
		{
			_data = data;
		}

		public byte[] Data { get { return _data; } }
	}

	/// <summary>
	/// Holds the alternative that was read for a choice.
	/// </summary>
	internal class NodeResult2
	{
		private readonly IAsn1Node _value;

		public NodeResult2(IAsn1Node value)
		{
			_value = value;
		}

		public IAsn1Node Value { get { return _value; } }
	}
}

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// Subject key identifier alternative of a signer identifier, kept as its encoding.
	/// </summary>
	internal class SubjectKeyId : Asn1Sequence
	{
	}
}
