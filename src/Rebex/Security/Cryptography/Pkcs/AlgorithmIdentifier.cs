using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// PKCS AlgorithmIdentifier: SEQUENCE { algorithm OBJECT IDENTIFIER, parameters ANY OPTIONAL }.
	/// </summary>
	public partial class AlgorithmIdentifier : IAsn1Node
	{
		private Asn1Codec _algorithm;
		private Asn1Sequence _parameters;

		public AlgorithmIdentifier()
		{
		}

		public AlgorithmIdentifier(string oid)
			: this(oid, null)
		{
		}

		/// <summary>
		/// Creates an identifier with encoded parameters (a complete DER element, or null for none).
		/// </summary>
		public AlgorithmIdentifier(string oid, byte[] parameters)
		{
			if (oid == null)
				throw new ArgumentNullException("oid");
			_algorithm = new Asn1Codec(oid);
			if (parameters != null)
				_parameters = new Asn1Sequence(parameters);
		}

		/// <summary>
		/// Parses a DER encoded AlgorithmIdentifier.
		/// </summary>
		public static AlgorithmIdentifier Parse(byte[] der)
		{
			AlgorithmIdentifier result = new AlgorithmIdentifier();
			Asn1Encoder.Decode(result, der);
			return result;
		}

		/// <summary>
		/// The algorithm OID.
		/// </summary>
		public Oid Oid { get { return _algorithm == null ? null : new Oid(_algorithm.ObjectIdentifier.Identifier); } }

		/// <summary>
		/// The encoded parameters, or null when absent.
		/// </summary>
		public byte[] Parameters { get { return _parameters == null ? null : _parameters.Data; } }

		/// <summary>
		/// True when parameters are absent or NULL.
		/// </summary>
		internal bool HasNoParameters
		{
			get
			{
				byte[] p = Parameters;
				return p == null || (p.Length == 2 && p[0] == 5 && p[1] == 0);
			}
		}

		public byte[] GetEncoded()
		{
			return Asn1Writer.Serialize(this);
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
		{
			Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
		{
			switch (position)
			{
				case 0:
					_algorithm = new Asn1Codec();
					return _algorithm;
				case 1:
					_parameters = new Asn1Sequence();
					return _parameters;
				default:
					throw new CryptographicException("Invalid algorithm identifier.");
			}
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.Finish()
		{
			if (_algorithm == null)
				throw new CryptographicException("Algorithm identifier is missing.");
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			if (_parameters == null)
				writer.WriteSequence(_algorithm);
			else
				writer.WriteSequence(_algorithm, _parameters);
		}

		public override string ToString()
		{
			return _algorithm == null ? "" : _algorithm.ObjectIdentifier.Identifier;
		}
	}
}
