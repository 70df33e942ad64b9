/*
 * Decodes DER into IAsn1Node trees in two ways: from a whole buffer through Decode, or as a
 * write-only Stream whose bytes are buffered and decoded into the root node on Dispose. ReadHeader
 * reads one identifier and length, ParseElement feeds the node and recurses through constructed
 * content, and Decode rejects trailing bytes. CheckExpected and its aliases let nodes confirm the
 * element type they are given.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// DER/BER decoder. Written bytes are collected and, on dispose, parsed into the root node:
	/// each element calls Begin on its node, constructed ones get CreateNode for every child, all get
	/// GrowNode with their content octets and finally Finish. A universal child is numbered by its
	/// position among its siblings; a tagged child by 65536 * class + tag number (class 1 is
	/// context-specific, 2 application, 3 private).
	/// </summary>
	public class Asn1Encoder : Stream
	{
		private const int TaggedBase = 0x10000;

		private readonly IAsn1Node _root;
		/// <summary>
		/// Null once disposed. This stops further writes and keeps a second Dispose from decoding
		/// again.
		/// </summary>
		private MemoryStream _buffer = new MemoryStream();

		internal Asn1Encoder(IAsn1Node root)
		{
			if (root == null)
				throw new ArgumentNullException("root");
			_root = root;
		}

		#region Stream

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return _buffer != null; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (_buffer == null)
				throw new ObjectDisposedException(GetType().Name);
			_buffer.Write(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			MemoryStream buffer = _buffer;
			// Cleared before decoding, so a Decode that throws still leaves the stream closed to
			// writes.
			_buffer = null;
			// Decoding runs only when disposing is true; a Dispose(false) call just drops the
			// buffer.
			if (disposing && buffer != null)
				Decode(_root, buffer.ToArray());
			base.Dispose(disposing);
		}

		#endregion

		#region Decoding

		/// <summary>
		/// Parses one DER element into the node. Bytes after the element are an error.
		/// </summary>
		internal static void Decode(IAsn1Node node, byte[] data)
		{
			if (node == null)
				throw new ArgumentNullException("node");
			if (data == null)
				throw new ArgumentNullException("data");
			Decode(node, data, 0, data.Length);
		}

		internal static void Decode(IAsn1Node node, byte[] data, int offset, int count)
		{
			int pos = offset;
			int end = offset + count;
			ReadHeader(data, ref pos, end, out Asn1Type type, out bool constructed, out int tag, out int length, 0);
			ParseElement(node, data, pos, length, type, constructed, tag);
			// Example: 0x04 0x01 0xAA followed by 0x00 fails here, because the element ends one
			// byte before the data. The node has already been filled by then.
			if (pos + length != end)
				throw new CryptographicException("Unexpected data after the end of ASN.1 element.");
		}

		/// <summary>
		/// These aliases, like the CheckExpected ones below, only forward the call and share its
		/// behavior.
		/// </summary>
		internal static void vix(IAsn1Node node, byte[] data) { Decode(node, data); }
		internal static void Deserialize(IAsn1Node node, byte[] data) { Decode(node, data); }
		internal static void DecodeData(IAsn1Node node, byte[] data) { Decode(node, data); }
		internal static void DecodePrivateKey(IAsn1Node node, byte[] data) { Decode(node, data); }

		private static void ParseElement(IAsn1Node node, byte[] data, int offset, int length, Asn1Type type, bool constructed, int tag)
		{
			node.Begin(type, constructed, tag);
			// The node sees all content octets first, even for constructed elements whose content
			// is their children's encodings.
			node.GrowNode(data, offset, length);

			if (constructed)
			{
				int pos = offset;
				int end = offset + length;
				int index = 0;
				while (pos < end)
				{
					ReadHeader(data, ref pos, end, out Asn1Type childType, out bool childConstructed, out int childTag, out int childLength, index);
					IAsn1Node child = node.CreateNode(childType, childConstructed, childTag);
					// A node may return null to skip a child. Its bytes are still stepped over and
					// index still counts it, so later siblings keep their positions.
					if (child != null)
						ParseElement(child, data, pos, childLength, childType, childConstructed, childTag);
					pos += childLength;
					index++;
				}
			}

			// Finish comes after all children are parsed, so a node can rely on them being
			// complete.
			node.Finish();
		}

		/// <summary>
		/// Reads identifier and length octets (definite lengths only, as DER requires).
		/// </summary>
		private static void ReadHeader(byte[] data, ref int pos, int end, out Asn1Type type, out bool constructed, out int tag, out int length, int index)
		{
			if (pos >= end)
				throw new CryptographicException("Unexpected end of ASN.1 data.");

			byte id = data[pos++];
			// The top two bits are the class, 0x20 marks constructed, and the low five bits are
			// the tag number. 0x1F announces a multi-octet number in base 128, high groups first.
			int cls = id >> 6;
			constructed = (id & 0x20) != 0;
			int number = id & 0x1F;
			if (number == 0x1F)
			{
				number = 0;
				byte b;
				do
				{
					if (pos >= end)
						throw new CryptographicException("Unexpected end of ASN.1 data.");
					b = data[pos++];
					number = (number << 7) | (b & 0x7F);
				} while ((b & 0x80) != 0);
			}

			if (cls == 0)
			{
				type = (Asn1Type)number;
				// Universal elements carry their position among siblings as tag; for example, the
				// third child of a SEQUENCE gets 2.
				tag = index;
			}
			else
			{
				type = Asn1Type.Tagged;
				// context-specific is class 2 in the identifier octet, but tag base 1
				int tagClass = cls == 2 ? 1 : (cls == 1 ? 2 : 3);
				// Example: 0xA0 is class 2, constructed, number 0, giving tag 65536
				// (context-specific 0). 0x61 is application class, constructed, number 1, giving
				// 131073.
				tag = tagClass * TaggedBase + number;
			}

			if (pos >= end)
				throw new CryptographicException("Unexpected end of ASN.1 data.");
			int first = data[pos++];
			// Short form: a value below 0x80 is the length itself. Long form: the low seven bits
			// give 1 to 4 big-endian length octets; for example, 0x82 0x01 0x2C is 300.
			if (first < 0x80)
			{
				length = first;
			}
			else
			{
				int n = first & 0x7F;
				// n == 0 is the indefinite form 0x80, which DER forbids.
				if (n == 0 || n > 4 || pos + n > end)
					throw new CryptographicException("Invalid ASN.1 length.");
				length = 0;
				for (int i = 0; i < n; i++)
					length = (length << 8) | data[pos++];
				// Four length octets with the top bit set overflow to a negative int.
				if (length < 0)
					throw new CryptographicException("Invalid ASN.1 length.");
			}

			// Checked here so that ParseElement and Decode can rely on offset+length lying inside
			// the data.
			if (pos + length > end)
				throw new CryptographicException("ASN.1 element is longer than the data.");
		}

		#endregion

		#region Type checks

		/// <summary>
		/// Throws unless the element type is the expected one. A negative expected type accepts any
		/// type. SEQUENCE and SET must be constructed.
		/// </summary>
		internal static void CheckExpected(Asn1Type expected, Asn1Type actual, bool constructed)
		{
			if ((int)expected < 0)
				return;
			if (expected != actual)
				throw new CryptographicException(string.Format("Unexpected ASN.1 element: {0} instead of {1}.", actual, expected));
			if ((expected == Asn1Type.Sequence || expected == Asn1Type.Set) && !constructed)
				throw new CryptographicException("Unexpected primitive ASN.1 " + expected + ".");
		}

		internal static void vja(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void ValidateSequence(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void CheckType(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void VerifyType(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void ReadSequence(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void IsBegin(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void Expect(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }
		internal static void Begin(Asn1Type expected, Asn1Type actual, bool constructed) { CheckExpected(expected, actual, constructed); }

		#endregion
	}
}
