using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// DER writer. Nodes write themselves through <see cref="IAsn1Node.Save"/>; constructed
	/// elements are assembled in memory so their length is known before the header is written.
	/// </summary>
	public class Asn1Writer
	{
		private readonly Stream _output;
		private readonly Stack<MemoryStream> _frames = new Stack<MemoryStream>();

		public Asn1Writer(Stream output)
		{
			if (output == null)
				throw new ArgumentNullException("output");
			_output = output;
		}

		private Stream Current { get { return _frames.Count > 0 ? _frames.Peek() : _output; } }

		#region Static helpers

		/// <summary>
		/// Returns the DER encoding of the node.
		/// </summary>
		internal static byte[] Serialize(IAsn1Node node)
		{
			if (node == null)
				throw new ArgumentNullException("node");
			MemoryStream ms = new MemoryStream();
			Asn1Writer writer = new Asn1Writer(ms);
			node.Save(writer);
			return ms.ToArray();
		}

		internal static byte[] Encode(IAsn1Node node) { return Serialize(node); }
		internal static byte[] GetBytes(IAsn1Node node) { return Serialize(node); }
		internal static byte[] tsv(IAsn1Node node) { return Serialize(node); }
		internal static byte[] Save(IAsn1Node node) { return Serialize(node); }
		internal static byte[] WritePrivateKey(IAsn1Node node) { return Serialize(node); }

		internal static void WriteLength(Stream output, int length)
		{
			if (length < 0x80)
			{
				output.WriteByte((byte)length);
				return;
			}

			int n = 0;
			for (int l = length; l > 0; l >>= 8)
				n++;
			output.WriteByte((byte)(0x80 | n));
			for (int i = n - 1; i >= 0; i--)
				output.WriteByte((byte)(length >> (8 * i)));
		}

		/// <summary>
		/// Writes identifier octets for the class (0 universal, 1 context-specific, 2 application,
		/// 3 private, as in the decoder's tag numbering) and the tag number.
		/// </summary>
		internal static void WriteIdentifier(Stream output, int tagClass, bool constructed, int number)
		{
			int cls = tagClass == 0 ? 0x00 : tagClass == 1 ? 0x80 : tagClass == 2 ? 0x40 : 0xC0;
			if (constructed)
				cls |= 0x20;

			if (number < 0x1F)
			{
				output.WriteByte((byte)(cls | number));
				return;
			}

			output.WriteByte((byte)(cls | 0x1F));
			int groups = 0;
			for (int v = number; v > 0; v >>= 7)
				groups++;
			for (int i = groups - 1; i >= 0; i--)
			{
				int b = (number >> (7 * i)) & 0x7F;
				if (i > 0)
					b |= 0x80;
				output.WriteByte((byte)b);
			}
		}

		internal static bool IsConstructedType(Asn1Type type)
		{
			return type == Asn1Type.Sequence || type == Asn1Type.Set;
		}

		#endregion

		#region Primitive output

		/// <summary>
		/// Writes a complete element with a universal tag.
		/// </summary>
		internal void WritePrimitive(Asn1Type type, byte[] content)
		{
			WriteElement(0, IsConstructedType(type), (int)type, content);
		}

		/// <summary>
		/// Writes a complete element; the tag is given as the decoder passes it (index for
		/// universal types is ignored, 65536 * class + number for tagged ones).
		/// </summary>
		internal void WriteElement(int tagClass, bool constructed, int number, byte[] content)
		{
			if (content == null)
				content = new byte[0];
			Stream s = Current;
			WriteIdentifier(s, tagClass, constructed, number);
			WriteLength(s, content.Length);
			s.Write(content, 0, content.Length);
		}

		/// <summary>
		/// Writes already encoded bytes as they are.
		/// </summary>
		internal void WriteRaw(byte[] encoded)
		{
			if (encoded != null)
				Current.Write(encoded, 0, encoded.Length);
		}

		#endregion

		#region Nodes

		internal void Write(IAsn1Node node)
		{
			if (node != null)
				node.Save(this);
		}

		internal void Write(IEnumerable<IAsn1Node> nodes)
		{
			if (nodes == null)
				return;
			foreach (IAsn1Node node in nodes)
				Write(node);
		}

		internal void tsp(IAsn1Node node) { Write(node); }
		internal void tsm(IEnumerable<IAsn1Node> nodes) { Write(nodes); }

		/// <summary>
		/// Writes the nodes inside one constructed element of the given universal type.
		/// </summary>
		internal void WriteConstructed(Asn1Type type, IEnumerable nodes)
		{
			byte[] content = EncodeContent(nodes, type == Asn1Type.Set);
			WriteElement(0, true, (int)type, content);
		}

		internal void WriteSequence(params IAsn1Node[] nodes) { WriteConstructed(Asn1Type.Sequence, nodes); }
		internal void WriteSequence(IEnumerable<IAsn1Node> nodes) { WriteConstructed(Asn1Type.Sequence, nodes); }
		internal void tsn(params IAsn1Node[] nodes) { WriteConstructed(Asn1Type.Sequence, nodes); }
		internal void WriteValue(params IAsn1Node[] nodes) { WriteConstructed(Asn1Type.Sequence, nodes); }
		internal void WriteNodes(params IAsn1Node[] nodes) { WriteConstructed(Asn1Type.Sequence, nodes); }
		internal void Add(params IAsn1Node[] nodes) { WriteConstructed(Asn1Type.Sequence, nodes); }
		internal void tso(Asn1Type type, params IAsn1Node[] nodes) { WriteConstructed(type, nodes); }
		internal void Join(Asn1Type type, params IAsn1Node[] nodes) { WriteConstructed(type, nodes); }
		internal void WriteSet(Asn1Type type, IList items) { WriteConstructed(type, items); }

		/// <summary>
		/// Writes the nodes into the current element (see <see cref="Begin"/>).
		/// </summary>
		internal void Join(params IAsn1Node[] nodes) { Write(nodes); }

		/// <summary>
		/// Writes the node under an explicit context-specific tag: [tag] { node }.
		/// </summary>
		internal void WriteExplicit(int tag, IAsn1Node node)
		{
			byte[] content = node == null ? new byte[0] : Serialize(node);
			WriteElement(1, true, tag, content);
		}

		internal void tsr(int tag, IAsn1Node node) { WriteExplicit(tag, node); }

		/// <summary>
		/// Writes the node under an implicit context-specific tag that replaces its own tag.
		/// </summary>
		internal void WriteImplicit(int tag, IAsn1Node node)
		{
			WriteRaw(Retag(Serialize(node), 1, tag));
		}

		internal void tsq(int tag, IAsn1Node node) { WriteImplicit(tag, node); }

		/// <summary>
		/// Replaces the identifier octets of an encoded element, keeping its constructed bit,
		/// length and content.
		/// </summary>
		internal static byte[] Retag(byte[] encoded, int tagClass, int number)
		{
			int pos = 1;
			if ((encoded[0] & 0x1F) == 0x1F)
			{
				while ((encoded[pos] & 0x80) != 0)
					pos++;
				pos++;
			}

			MemoryStream ms = new MemoryStream(encoded.Length + 4);
			WriteIdentifier(ms, tagClass, (encoded[0] & 0x20) != 0, number);
			ms.Write(encoded, pos, encoded.Length - pos);
			return ms.ToArray();
		}

		private static byte[] EncodeContent(IEnumerable nodes, bool sort)
		{
			List<byte[]> parts = new List<byte[]>();
			if (nodes != null)
			{
				foreach (object item in nodes)
				{
					IAsn1Node node = item as IAsn1Node;
					if (node == null)
						continue;
					parts.Add(Serialize(node));
				}
			}

			// DER orders the elements of a SET by their encodings.
			if (sort)
				parts.Sort(CompareEncodings);

			MemoryStream ms = new MemoryStream();
			foreach (byte[] part in parts)
				ms.Write(part, 0, part.Length);
			return ms.ToArray();
		}

		private static int CompareEncodings(byte[] a, byte[] b)
		{
			int n = Math.Min(a.Length, b.Length);
			for (int i = 0; i < n; i++)
			{
				if (a[i] != b[i])
					return a[i] - b[i];
			}
			return a.Length - b.Length;
		}

		#endregion

		#region Open elements

		/// <summary>
		/// Opens a SEQUENCE; nodes written until <see cref="End"/> become its elements.
		/// </summary>
		internal void Begin()
		{
			_frames.Push(new MemoryStream());
		}

		/// <summary>
		/// Closes the SEQUENCE opened by <see cref="Begin"/>.
		/// </summary>
		internal void End()
		{
			if (_frames.Count == 0)
				throw new InvalidOperationException("No ASN.1 element is open.");
			MemoryStream frame = _frames.Pop();
			WriteElement(0, true, (int)Asn1Type.Sequence, frame.ToArray());
		}

		internal void tsj() { Begin(); }
		internal void tsk() { End(); }
		internal void BeginSequence() { Begin(); }
		internal void EndSequence() { End(); }

		internal void Flush()
		{
			if (_frames.Count > 0)
				throw new InvalidOperationException("An ASN.1 element is still open.");
			_output.Flush();
		}

		internal void tsh() { Flush(); }

		#endregion
	}
}
