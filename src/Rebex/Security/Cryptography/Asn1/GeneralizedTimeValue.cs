/*
 * Converts between DateTime and the ASN.1 time types UTCTime and GeneralizedTime. While decoding,
 * Begin records which type arrived, GrowNode appends the ASCII content, and Finish parses the text
 * into a UTC DateTime. When saving, the stored value is formatted in whole seconds with a trailing
 * Z.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// ASN.1 time: UTCTime or GeneralizedTime. Certificates use UTCTime for the years 1950 to
	/// 2049 and GeneralizedTime otherwise, which the single-argument constructor follows.
	/// </summary>
	public class GeneralizedTimeValue : IAsn1Node
	{
		private Asn1Type _type;
		private DateTime _value;
		private StringBuilder _incoming;

		public GeneralizedTimeValue()
		{
		}

		/// <summary>
		/// The year is tested after conversion to UTC: 2049-12-31 23:00 UTC gives UtcTime, and
		/// 2050-01-01 00:00 UTC gives GeneralizedTime.
		/// </summary>
		public GeneralizedTimeValue(DateTime value)
			: this(value, value.ToUniversalTime().Year >= 1950 && value.ToUniversalTime().Year < 2050 ? Asn1Type.UtcTime : Asn1Type.GeneralizedTime)
		{
		}

		public GeneralizedTimeValue(DateTime value, Asn1Type type)
		{
			if (type != Asn1Type.UtcTime && type != Asn1Type.GeneralizedTime)
				throw new ArgumentOutOfRangeException("type");
			_type = type;
			// A DateTime of Unspecified kind is treated as local time by ToUniversalTime.
			DateTime utc = value.ToUniversalTime();
			// only whole seconds are encoded
			_value = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, DateTimeKind.Utc);
		}

		/// <summary>
		/// The time in UTC.
		/// </summary>
		public DateTime Value { get { return _value; } }

		public DateTime ToDateTime() { return _value; }

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
		{
			if ((type != Asn1Type.UtcTime && type != Asn1Type.GeneralizedTime) || constructed)
				throw new CryptographicException("Unexpected ASN.1 element: " + type + " instead of time.");
			_type = type;
			_incoming = new StringBuilder();
		}

		IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
		{
			return null;
		}

		void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
		{
			// ASCII maps one byte to one character, so content split across several calls still
			// joins correctly.
			_incoming.Append(Encoding.ASCII.GetString(buffer, offset, count));
		}

		void IAsn1Node.Finish()
		{
			string s = _incoming.ToString();
			_incoming = null;
			_value = Parse(s, _type);
		}

		private static DateTime Parse(string s, Asn1Type type)
		{
			string[] formats = type == Asn1Type.UtcTime
				? new[] { "yyMMddHHmmss'Z'", "yyMMddHHmm'Z'", "yyMMddHHmmsszzz", "yyMMddHHmmzzz" }
				: new[] { "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'", "yyyyMMddHHmm'Z'", "yyyyMMddHHmmss", "yyyyMMddHHmmsszzz" };

			// For example, "0102030405+0100" has '+' five characters from the end and becomes
			// "0102030405+01:00".
			string value = s;
			// zzz expects a colon in the offset (+hh:mm)
			if (value.Length > 5 && (value[value.Length - 5] == '+' || value[value.Length - 5] == '-'))
				value = value.Substring(0, value.Length - 2) + ":" + value.Substring(value.Length - 2);

			DateTime result;
			if (type == Asn1Type.UtcTime)
			{
				// two-digit years 50-99 are 19xx, 00-49 are 20xx
				int yy;
				if (value.Length < 2 || !int.TryParse(value.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out yy))
					throw new CryptographicException("Invalid UTC time '" + s + "'.");
				// For example, "240102120000Z" gives yy = 24 and becomes "20240102120000Z". Each
				// format gets "yy" in front, so "yyMMddHHmmss'Z'" turns into a four-digit-year
				// pattern.
				string full = (yy >= 50 ? "19" : "20") + value;
				for (int i = 0; i < formats.Length; i++)
					formats[i] = "yy" + formats[i];
				// AdjustToUniversal turns an offset into UTC, and AssumeUniversal treats a time
				// with no zone as UTC.
				if (DateTime.TryParseExact(full, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
					return DateTime.SpecifyKind(result, DateTimeKind.Utc);
			}
			else if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
			{
				return DateTime.SpecifyKind(result, DateTimeKind.Utc);
			}

			throw new CryptographicException("Invalid time '" + s + "'.");
		}

		void IAsn1Node.Save(Asn1Writer writer)
		{
			// Any fractional seconds that were parsed are dropped here.
			string text = _type == Asn1Type.UtcTime
				? _value.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"
				: _value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
			writer.WritePrimitive(_type, Encoding.ASCII.GetBytes(text));
		}
	}
}
