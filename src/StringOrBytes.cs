using System;
using System.Text;

/// <summary>
/// Represents a text content. The content can be provided as a string or as a sequence
/// of bytes. Which format is used internally is transparent to user. However, if user supplies
/// bytes and <see cref="String"/> representation is required, conversion
/// is performed.
/// </summary>
internal struct StringOrBytes
{
	// text content for direct serialization
	private readonly string text;

	// text content as bytes for direct serialization
	private readonly byte[] bytes;

	/// <summary>
	/// Returns <b>true</b> if this is a null value, <b>false</b> otherwise.
	/// </summary>
	public bool IsNull
	{
		// True for the default struct and for a null passed to either constructor.
		get { return text == null && bytes == null; }
	}

	/// <summary>
	/// Returns <b>true</b> if this is an empty string or array, <b>false</b> otherwise.
	/// </summary>
	public bool IsEmpty
	{
		get
		{
			if (text != null)
			{
				return text.Length == 0;
			}

			if (bytes != null)
			{
				return bytes.Length == 0;
			}

			// A null value is treated as empty as well.
			return true;
		}
	}

	/// <summary>
	/// Returns a string value of this content.
	/// </summary>
	public string Text
	{
		get { return text; }
	}

	/// <summary>
	/// Returns an array of bytes.
	/// </summary>
	public byte[] Bytes
	{
		get { return bytes; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="StringOrBytes"/> struct.
	/// </summary>
	/// <param name="value">Content text in <see cref="String"/> format.</param>
	public StringOrBytes(string value)
		: this()
	{
		text = value;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="StringOrBytes"/> struct.
	/// </summary>
	/// <param name="value">Content text in <see cref="Byte"/>[] array.</param>
	public StringOrBytes(byte[] value)
		: this()
	{
		bytes = value;
	}

	/// <summary>
	/// Converts the content to <see cref="String"/> format.
	/// </summary>
	/// <param name="encoding">The encoding.</param>
	/// <returns>Content in <see cref="String"/> format.</returns>
	internal string ToText(Encoding encoding)
	{
		// Stored text is returned unchanged and the encoding is ignored.
		if (text != null)
		{
			return text;
		}

		if (bytes == null)
		{
			// Null content converts to an empty string, not null.
			return string.Empty;
		}

		if (encoding == null)
		{
			// A null encoding falls back to TextEncodings.Default.
			encoding = TextEncodings.Default;
		}

		return encoding.GetString(bytes);
	}

	/// <summary>
	/// Converts the content to <see cref="Byte"/>[] format.
	/// </summary>
	/// <param name="encoding">The encoding.</param>
	/// <returns>Content in <see cref="Byte"/>[] format.</returns>
	internal byte[] ToBytes(Encoding encoding)
	{
		if (bytes != null)
		{
			return bytes;
		}

		if (text == null)
		{
			// Null content converts to an empty array, not null; the stored bytes are returned
			// without a copy.
			return new byte[0];
		}

		if (encoding == null)
		{
			encoding = TextEncodings.Default;
		}

		return encoding.GetBytes(text);
	}

	/// <summary>
	/// Returns a <see cref="T:System.String" /> that represents this instance (equal to <c>ToText(null)</c>).
	/// </summary>
	/// <returns>
	/// A <see cref="T:System.String" /> that represents this instance.
	/// </returns>
	public override string ToString()
	{
		return ToText(null);
	}
}
