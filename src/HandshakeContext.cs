/// <summary>
/// A message of the TLS 1.0-1.2 handshake protocol layer as the handshake state machine sees it:
/// a handshake message, or a ChangeCipherSpec. It knows its encoded length and writes itself.
/// </summary>
internal abstract class HandshakeContext
{
	private readonly ContextKind kind;

	protected HandshakeContext(ContextKind kind)
	{
		this.kind = kind;
	}

	public ContextKind Kind
	{
		get { return kind; }
	}

	/// <summary>
	/// The encoded length in bytes, headers included.
	/// </summary>
	public abstract int Length { get; }

	/// <summary>
	/// Writes the encoded message to the array, starting at index.
	/// </summary>
	public abstract void CopyTo(byte[] array, int index);

	public byte[] ToArray()
	{
		byte[] array = new byte[Length];
		CopyTo(array, 0);
		return array;
	}
}

/// <summary>
/// What a HandshakeContext is; the values are the record content types (RFC 5246 6.2.1).
/// </summary>
internal enum ContextKind : byte
{
	ChangeCipherSpec = 20,
	Handshake = 22,
}
