/*
 * Holds an ASN.1 OBJECT IDENTIFIER as both an ObjectIdentifier and its DER content octets.
 * Building from a value encodes the dotted string into base-128 octets through jao and WriteArc.
 * Decoding runs the other way: when the primitive base finishes collecting content, it calls
 * OnDecoded, which parses the octets with DecodeContent. jaq decodes a whole DER element into a
 * fresh instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// ASN.1 OBJECT IDENTIFIER.
	/// </summary>
	public class Asn1Codec : Asn1PrimitiveNode
	{
		private ObjectIdentifier _oid;

		public Asn1Codec()
			: base(Asn1Type.Oid)
		{
		}

		public Asn1Codec(string oid)
			: this(new ObjectIdentifier(oid))
		{
		}

		public Asn1Codec(ObjectIdentifier oid)
			: base(Asn1Type.Oid)
		{
			if (oid == null)
				throw new ArgumentNullException("oid");
			_oid = oid;
			// Encoding here makes a malformed identifier throw from the constructor.
			ContentOctets = jao(oid.Identifier);
		}

		internal override void OnDecoded()
		{
			_oid = new ObjectIdentifier(DecodeContent(ContentOctets));
		}

		public ObjectIdentifier ObjectIdentifier { get { return _oid; } }
		public ObjectIdentifier Value { get { return _oid; } }
		internal ObjectIdentifier jqc { get { return _oid; } }
		internal ObjectIdentifier Node { get { return _oid; } }

		/// <summary>
		/// Encodes a dotted OID into content octets; throws on a malformed value.
		/// </summary>
		internal static byte[] jao(string value)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			string[] parts = value.Split('.');
			if (parts.Length < 2)
				throw new CryptographicException("Invalid object identifier '" + value + "'.");

			BigInteger[] arcs = new BigInteger[parts.Length];
			for (int i = 0; i < parts.Length; i++)
			{
				if (parts[i].Length == 0 || !BigInteger.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out arcs[i]))
					throw new CryptographicException("Invalid object identifier '" + value + "'.");
			}
			// The first two arcs share one subidentifier, so the first must be 0, 1 or 2. Under 0
			// or 1 the second must be at most 39; otherwise first*40+second would decode to
			// different arcs.
			if (arcs[0] > 2 || (arcs[0] < 2 && arcs[1] > 39))
				throw new CryptographicException("Invalid object identifier '" + value + "'.");

			MemoryStream ms = new MemoryStream();
			// Example: "1.2.840" gives 1*40+2 = 42 (0x2A), then 840 = 6*128+72 as 0x86 0x48.
			WriteArc(ms, arcs[0] * 40 + arcs[1]);
			for (int i = 2; i < arcs.Length; i++)
				WriteArc(ms, arcs[i]);
			return ms.ToArray();
		}

		private static void WriteArc(MemoryStream ms, BigInteger arc)
		{
			int groups = 1;
			// Counts the 7-bit groups, at least one so that zero encodes as 0x00. The groups are
			// then written high first, with 0x80 set on all but the last.
			for (BigInteger v = arc >> 7; v > 0; v >>= 7)
				groups++;
			for (int i = groups - 1; i >= 0; i--)
			{
				int b = (int)((arc >> (7 * i)) & 0x7F);
				if (i > 0)
					b |= 0x80;
				ms.WriteByte((byte)b);
			}
		}

		internal static string DecodeContent(byte[] content)
		{
			// A last octet with the continuation bit set would leave an arc unfinished.
			if (content == null || content.Length == 0 || (content[content.Length - 1] & 0x80) != 0)
				throw new CryptographicException("Invalid object identifier.");

			StringBuilder sb = new StringBuilder();
			BigInteger arc = BigInteger.Zero;
			bool first = true;
			for (int i = 0; i < content.Length; i++)
			{
				arc = (arc << 7) | (content[i] & 0x7F);
				if ((content[i] & 0x80) != 0)
					continue;

				if (first)
				{
					// Splits the first subidentifier back into two arcs; 85 decodes as 2.5 because
					// it is at least 80.
					int top = arc < 40 ? 0 : arc < 80 ? 1 : 2;
					sb.Append(top).Append('.').Append((arc - top * 40).ToString(CultureInfo.InvariantCulture));
					first = false;
				}
				else
				{
					sb.Append('.').Append(arc.ToString(CultureInfo.InvariantCulture));
				}
				arc = BigInteger.Zero;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Decodes a complete DER OBJECT IDENTIFIER element.
		/// </summary>
		internal static Asn1Codec jaq(byte[] der)
		{
			Asn1Codec codec = new Asn1Codec();
			Asn1Encoder.Decode(codec, der);
			return codec;
		}
	}
}
