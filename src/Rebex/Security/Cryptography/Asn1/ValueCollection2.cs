using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// GeneralNames: SEQUENCE OF GeneralName, each a context-specific element whose tag is the
	/// kind of name (<see cref="ValueKeys"/>: 1 e-mail, 2 DNS name, 4 directory name, 6 URI,
	/// 7 IP address).
	/// </summary>
	internal class ValueCollection2 : IAsn1Node
	{
		private readonly List<KeyValuePair<int, byte[]>> _names = new List<KeyValuePair<int, byte[]>>();
		private Asn1Element _incoming;

		public int Count { get { return _names.Count; } }

		/// <summary>
		/// Adds a text name (e-mail, DNS name or URI).
		/// </summary>
		public void Add(string value, ValueKeys kind)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			_names.Add(new KeyValuePair<int, byte[]>((int)kind, Encoding.ASCII.GetBytes(value)));
		}

		internal void mrg(string value, ValueKeys kind) { Add(value, kind); }

		/// <summary>
		/// The text names of the kind.
		/// </summary>
		public string[] GetValues(ValueKeys kind)
		{
			List<string> result = new List<string>();
			foreach (KeyValuePair<int, byte[]> name in _names)
			{
				if (name.Key == (int)kind)
					result.Add(Encoding.ASCII.GetString(name.Value));
			}
			return result.ToArray();
		}

		internal string[] mri(ValueKeys kind) { return GetValues(kind); }

		/// <summary>
		/// The directory names.
		/// </summary>
		public DistinguishedName[] GetDirectoryNames()
		{
			List<DistinguishedName> result = new List<DistinguishedName>();
			foreach (KeyValuePair<int, byte[]> name in _names)
			{
				if (name.Key == 4)
					result.Add(new DistinguishedName(name.Value));
			}
			return result.ToArray();
		}

		internal DistinguishedName[] mrj() { return GetDirectoryNames(); }

		/// <summary>
		/// The IP addresses.
		/// </summary>
		public IPAddress[] GetIPAddresses()
		{
			List<IPAddress> result = new List<IPAddress>();
			foreach (KeyValuePair<int, byte[]> name in _names)
			{
				if (name.Key == 7 && (name.Value.Length == 4 || name.Value.Length == 16))
					result.Add(new IPAddress(name.Value));
			}
			return result.ToArray();
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
		{
			Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
			_names.Clear();
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
		{
			if (type != Asn1Type.Tagged)
				throw new CryptographicException("Invalid general name.");
			FlushIncoming();
			_incoming = new Asn1Element();
			return _incoming;
		}

		private void FlushIncoming()
		{
			if (_incoming == null)
				return;
			int kind = _incoming.ContextTag;
			// a directory name is an explicit [4] around the Name sequence
			byte[] value = kind == 4 && _incoming.Count > 0 ? _incoming[0].GetEncoded() : _incoming.Content;
			_names.Add(new KeyValuePair<int, byte[]>(kind, value));
			_incoming = null;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.Finish()
		{
			FlushIncoming();
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			List<Asn1Element> items = new List<Asn1Element>();
			foreach (KeyValuePair<int, byte[]> name in _names)
			{
				if (name.Key == 4)
					items.Add(Asn1Element.ContextSpecific(4, true, null, Asn1Element.Parse(name.Value)));
				else
					items.Add(Asn1Element.ContextSpecific(name.Key, false, name.Value));
			}
			writer.WriteConstructed(Asn1Type.Sequence, items);
		}
	}
}
