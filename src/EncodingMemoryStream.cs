/*
 * Pairs an in-memory byte stream with a text encoding that callers may read or replace.
 */
using System.IO;
using System.Text;

internal class EncodingMemoryStream : MemoryStream
{
	private Encoding m_encoding;

	public EncodingMemoryStream(Encoding encoding) => m_encoding = encoding;

	public Encoding TextEncoding
	{
		get => m_encoding;
		set => m_encoding = value;
	}
}
