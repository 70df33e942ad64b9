/// <summary>
/// Turns a binary distinguished name into text. ToBinaryName decodes the bytes into a list of RDNs,
/// FormatRdn joins each RDN's attributes with " + ", and FormatAttribute writes each attribute as
/// name=value. A value prints as text, quoted when needed, if it decodes to a string; otherwise it
/// prints as '#' plus hex. A name containing "OID." always gets hex.
/// </summary>
internal class DnFormatter
{
	private const string OidPrefix = "OID.";

	private const string EqualsSign = "=";

	private const string RdnSeparator = ", ";

	private const string MultiValueSeparator = " + ";

	public static string ToBinaryName(byte[] data)
	{
		if (data == null || data.Length == 0)
		{
			return string.Empty;
		}
		DnList list = new DnList();
		Asn1Encoder.vix(list, data);
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		bool first = true;
		// RDNs are written from the last decoded one to the first, joined by ", ".
		for (int i = list.Count - 1; i >= 0; i--)
		{
			if (first)
			{
				first = false;
			}
			else
			{
				stringBuilder.Append(RdnSeparator);
			}
			stringBuilder.Append(FormatRdn(list[i]));
		}
		return stringBuilder.ToString();
	}

	private static string FormatRdn(RdnList rdn)
	{
		if (rdn.Count == 0)
		{
			// An RDN with no attributes is rejected instead of being printed as an empty segment.
			throw new Rebex.Security.Certificates.DnFormatterException("Distinguished name in binary format is not correct. Missing 'Attribute Type and Value' part in Relative Distinguished Name.");
		}
		string text = MultiValueSeparator;
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		bool first = true;
		for (int i = 0; i < rdn.Count; i++)
		{
			if (first)
			{
				first = false;
			}
			else
			{
				stringBuilder.Append(text);
			}
			stringBuilder.Append(FormatAttribute(rdn[i]));
		}
		return stringBuilder.ToString();
	}

	private static string FormatAttribute(BinaryAttribute attribute)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		OidEntry oid = OidEntry.wnu(attribute.opx.uqx);
		stringBuilder.Append(oid.tke);
		stringBuilder.Append(EqualsSign);
		// The match ignores case, and it sends the value to hex without trying to decode it as
		// text.
		if (oid.tke.IndexOf(OidPrefix, System.StringComparison.OrdinalIgnoreCase) >= 0)
		{
			AppendHex(attribute, stringBuilder);
			return stringBuilder.ToString();
		}
		string value = Challenge.dmm(attribute.opy).twl;
		if (value != null)
		{
			stringBuilder.Append(QuoteIfNeeded(value));
		}
		else
		{
			AppendHex(attribute, stringBuilder);
		}
		return stringBuilder.ToString();
	}

	private static void AppendHex(BinaryAttribute attribute, System.Text.StringBuilder builder)
	{
		builder.Append('#');
		// For bytes 0x0C 0x03, BitConverter gives "0C-03", and the result is "#0C03".
		builder.Append(System.BitConverter.ToString(attribute.opy).Replace("-", ""));
	}

	private static string QuoteIfNeeded(string value)
	{
		bool needsQuotes = false;
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			// For a,b the output is "a,b" wrapped in double quotes; the characters inside are not
			// escaped.
			if (c == '"' || c == ',' || c == '\\')
			{
				needsQuotes = true;
			}
		}
		if (needsQuotes)
		{
			return "\"" + value + "\"";
		}
		return value;
	}
}
