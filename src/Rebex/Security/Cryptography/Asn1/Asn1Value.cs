using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// ASN.1 INTEGER. The content is the big-endian two's complement value.
	/// </summary>
	public class Asn1Value : Asn1PrimitiveNode
	{
		public Asn1Value()
			: base(Asn1Type.Integer)
		{
		}

		public Asn1Value(long value)
			: base(Asn1Type.Integer)
		{
			ContentOctets = new BigInteger(value).ToByteArray(false, true);
		}

		/// <summary>
		/// Creates an integer from its two's complement big-endian bytes (a leading zero keeps a
		/// value with the high bit set positive).
		/// </summary>
		public Asn1Value(byte[] value)
			: base(Asn1Type.Integer)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			ContentOctets = (byte[])value.Clone();
		}

		/// <summary>
		/// Content octets (two's complement, big-endian).
		/// </summary>
		public byte[] Value { get { return ContentOctets; } }
		public byte[] Data { get { return ContentOctets; } }
		public byte[] Content { get { return ContentOctets; } }
		internal byte[] omr { get { return ContentOctets; } }

		public int Int32Value { get { return ToInt32(); } }

		public int ToInt32()
		{
			byte[] content = ContentOctets;
			if (content == null || content.Length == 0)
				throw new CryptographicException("Integer value is missing.");
			BigInteger value = new BigInteger(content, false, true);
			if (value < int.MinValue || value > int.MaxValue)
				throw new CryptographicException("Integer value is out of range.");
			return (int)value;
		}

		internal int gal() { return ToInt32(); }

		/// <summary>
		/// Strips the sign byte of a positive integer, e.g. for RSA or DSA parameters.
		/// </summary>
		public static byte[] ToPositiveIntegerArray(byte[] value)
		{
			if (value == null)
				return null;
			int start = 0;
			while (start < value.Length - 1 && value[start] == 0)
				start++;
			byte[] result = new byte[value.Length - start];
			Buffer.BlockCopy(value, start, result, 0, result.Length);
			return result;
		}

		/// <summary>
		/// Compares two arrays by content; two nulls are equal.
		/// </summary>
		public static bool ArraysEqual(byte[] a, byte[] b)
		{
			if (a == null || b == null)
				return a == b;
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// ASN.1 ENUMERATED.
	/// </summary>
	public class Asn1Enumerated : Asn1PrimitiveNode
	{
		public Asn1Enumerated()
			: base(Asn1Type.Enumerated)
		{
		}

		public Asn1Enumerated(int value)
			: base(Asn1Type.Enumerated)
		{
			ContentOctets = new BigInteger(value).ToByteArray(false, true);
		}

		/// <summary>
		/// The value, or null when none was read.
		/// </summary>
		public int? Value
		{
			get
			{
				byte[] content = ContentOctets;
				if (content == null || content.Length == 0)
					return null;
				return (int)new BigInteger(content, false, true);
			}
		}
	}

	/// <summary>
	/// ASN.1 BOOLEAN.
	/// </summary>
	public class Asn1Boolean : Asn1PrimitiveNode
	{
		public Asn1Boolean()
			: base(Asn1Type.Boolean)
		{
		}

		public Asn1Boolean(bool value)
			: base(Asn1Type.Boolean)
		{
			ContentOctets = new byte[] { value ? (byte)0xFF : (byte)0 };
		}

		public bool Value { get { return GetValue(); } }

		public bool GetValue()
		{
			byte[] content = ContentOctets;
			if (content == null || content.Length != 1)
				throw new CryptographicException("Invalid boolean value.");
			return content[0] != 0;
		}

		internal bool rdw() { return GetValue(); }
	}

	/// <summary>
	/// ASN.1 OCTET STRING.
	/// </summary>
	public class Asn1OctetString : Asn1PrimitiveNode
	{
		public Asn1OctetString()
			: base(Asn1Type.OctetString)
		{
		}

		public Asn1OctetString(byte[] value)
			: this(value, true)
		{
		}

		/// <summary>
		/// With <paramref name="copy"/> false the array is kept as given.
		/// </summary>
		public Asn1OctetString(byte[] value, bool copy)
			: base(Asn1Type.OctetString)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			ContentOctets = copy ? (byte[])value.Clone() : value;
		}

		public byte[] Value { get { return ContentOctets; } }
		public byte[] Content { get { return ContentOctets; } }
		public byte[] RawValue { get { return ContentOctets; } }
		public byte[] PrimitiveValue { get { return ContentOctets; } }
		internal byte[] omr { get { return ContentOctets; } }
	}

	/// <summary>
	/// ASN.1 BIT STRING: the bits and the number of unused bits in the last byte.
	/// </summary>
	public class SignatureValue : Asn1PrimitiveNode
	{
		private byte[] _bits;
		private int _unusedBits;

		public SignatureValue()
			: base(Asn1Type.BitString)
		{
		}

		public SignatureValue(byte[] value, int unusedBits)
			: base(Asn1Type.BitString)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			if (unusedBits < 0 || unusedBits > 7 || (value.Length == 0 && unusedBits != 0))
				throw new ArgumentOutOfRangeException("unusedBits");
			_bits = (byte[])value.Clone();
			_unusedBits = unusedBits;
			byte[] content = new byte[_bits.Length + 1];
			content[0] = (byte)unusedBits;
			Buffer.BlockCopy(_bits, 0, content, 1, _bits.Length);
			// DER clears the unused bits.
			if (_bits.Length > 0)
				content[content.Length - 1] &= (byte)(0xFF << unusedBits);
			ContentOctets = content;
		}

		internal override void OnDecoded()
		{
			byte[] content = ContentOctets;
			if (content.Length == 0 || content[0] > 7)
				throw new CryptographicException("Invalid bit string.");
			_unusedBits = content[0];
			_bits = new byte[content.Length - 1];
			Buffer.BlockCopy(content, 1, _bits, 0, _bits.Length);
		}

		/// <summary>
		/// The bit string bytes (without the unused-bits octet).
		/// </summary>
		public byte[] Value { get { return _bits; } }
		internal byte[] ldb { get { return _bits; } }

		public int UnusedBits { get { return _unusedBits; } }

		/// <summary>
		/// The named bits as flags: bit n of the string (counted from the first, most significant
		/// bit) gives 1 &lt;&lt; n.
		/// </summary>
		public long GetValue()
		{
			long result = 0;
			if (_bits == null)
				return 0;
			int count = Math.Min(_bits.Length * 8 - _unusedBits, 63);
			for (int n = 0; n < count; n++)
			{
				if ((_bits[n / 8] & (0x80 >> (n % 8))) != 0)
					result |= 1L << n;
			}
			return result;
		}

		/// <summary>
		/// Parses the bytes as a DER element.
		/// </summary>
		internal object cqt()
		{
			return _bits == null ? null : new ParsedResult(_bits);
		}
	}
}
