/*
 * Reads and writes ASN.1 character strings, plus a node that ignores whatever it is given. While
 * decoding, Challenge checks the string type in Begin, collects the content bytes over any number
 * of GrowNode calls, and decodes them into text in Finish using the type seen in Begin. When
 * saving, it always writes a UTF8String.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// ASN.1 character string (UTF8String when written; the common string types when read), e.g.
	/// an item of PKIFreeText.
	/// </summary>
	internal class Challenge : IAsn1Node
	{
		/// <summary>
		/// Used only to pick the decoding in Finish; Save ignores it.
		/// </summary>
		private Asn1Type _type = Asn1Type.Utf8String;
		private string _value;
		private System.IO.MemoryStream _incoming;

		public Challenge()
		{
		}

		public Challenge(string value)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			_value = value;
		}

		public string Value { get { return _value; } }

		public override string ToString()
		{
			return _value;
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
		{
			switch (type)
			{
				case Asn1Type.Utf8String:
				case Asn1Type.PrintableString:
				case Asn1Type.IA5String:
				case Asn1Type.VisibleString:
				case Asn1Type.T61String:
				case Asn1Type.NumericString:
				case Asn1Type.BmpString:
				case Asn1Type.UniversalString:
					break;
				default:
					throw new CryptographicException("Unexpected ASN.1 element: " + type + " instead of string.");
			}
			_type = type;
			// A fresh buffer per element, so Begin must run before GrowNode and Finish.
			_incoming = new System.IO.MemoryStream();
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
		{
			return null;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
			_incoming.Write(buffer, offset, count);
		}

		void IAsn1Node.Finish()
		{
			byte[] content = _incoming.ToArray();
			_incoming = null;
			switch (_type)
			{
				case Asn1Type.BmpString:
					// BMPString is UTF-16 big-endian, two bytes per character.
					_value = Encoding.BigEndianUnicode.GetString(content);
					break;
				case Asn1Type.UniversalString:
					// UniversalString is UTF-32 big-endian (the first argument is bigEndian), four
					// bytes per character.
					_value = new UTF32Encoding(true, false).GetString(content);
					break;
				case Asn1Type.Utf8String:
					_value = Encoding.UTF8.GetString(content);
					break;
				default:
					// The remaining accepted types are read as one byte per character.
					_value = Encoding.Latin1.GetString(content);
					break;
			}
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			// A string read as PrintableString or BMPString is written back as UTF8String, so its
			// encoding can change; a null value becomes an empty string.
			writer.WritePrimitive(Asn1Type.Utf8String, Encoding.UTF8.GetBytes(_value ?? ""));
		}
	}

	/// <summary>
	/// A node that takes any element and ignores it.
	/// </summary>
	internal sealed class EmptyNode : IAsn1Node
	{
		/// <summary>
		/// One shared instance is enough because the node keeps no state.
		/// </summary>
		internal static readonly EmptyNode pmz = new EmptyNode();

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
		{
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
		{
			return null;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.Finish()
		{
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
		}
	}
}
