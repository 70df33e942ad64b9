/// <summary>
/// Holds a handshake message's raw extension block in content and looks up single extensions in it.
/// GetSignatureAlgorithmsExtension uses FindExtension and checks the inner length of the result
/// before returning it.
/// </summary>
internal abstract class ExtensionHandshakeMessage : HandshakeMessage2 {
	protected byte[] content;

	public ExtensionHandshakeMessage(Rebex.Net.HandshakeType type)
		: base(type) { }

	public byte[] Content {
		get { return content; }
	}

	public ByteSegment<byte> GetSignatureAlgorithmsExtension() {
		ByteSegment<byte> data = FindExtension(ExtensionType2.SignatureAlgorithms);
		if (data.IsEmpty)
			return data;

		// The data must have an even size and a big-endian 2-byte prefix equal to the bytes after
		// it; for example, prefix 00 04 followed by 4 bytes gives 4 + 2 = 6.
		if (data.Length % 2 != 0 || ((data[0] << 8) + data[1] + 2) != data.Length)
			throw new Rebex.Net.TlsException(AlertDescription3.DecodeError, "Invalid extension data.");

		return data;
	}

	/// <summary>
	/// Walks the entries, each a 2-byte type, a 2-byte length and that many data bytes, and returns
	/// the data of the first entry whose type matches. When includeLength is set, the 2-byte length
	/// is put back in front of the data. Returns empty if content is null or no entry matches.
	/// </summary>
	public ByteSegment<byte> FindExtension(ExtensionType2 type, bool includeLength = false) {
		if (content == null)
			return ByteSegment<byte>.Empty;

		PacketWriter reader = new PacketWriter(content);
		int end = reader.Length - 1;
		while (reader.Position < end) {
			ushort extType = reader.ReadUInt16();
			ByteSegment<byte> parsed = ByteSegment<byte>.Empty;

			if (includeLength) {
				parsed = reader.ReadBytes(2);
				reader.Position -= 2;
			}

			int extLen = reader.ReadUInt16();

			if (extType == (int)type) {
				byte[] data = reader.ReadBytes(extLen);

				if (includeLength) {
					return SegmentExtensions.Prepend<byte>(ArrayExtensions.AsSpan(data), parsed);
				} else {
					return data;
				}

			} else {
				reader.Skip(extLen);
			}
		}

		return ByteSegment<byte>.Empty;
	}
}
