using System;

/// <summary>
/// A ClientHello as read by the classic TLS engine (RFC 5246, 7.4.1.2): version, random, session
/// id, cipher suites, compression methods and the optional extensions. The body is kept as
/// received.
/// </summary>
internal class ClientHello2 : HandshakeMessage2 {
	private readonly byte[] body;
	private readonly byte[] extensionsBuffer;

	/// <summary>
	/// Reads the message at offset, header included; length covers the header and the body.
	/// </summary>
	public ClientHello2(byte[] buffer, int offset, int length)
		: base(Rebex.Net.HandshakeType.ClientHello) {
		if (length < 4)
			throw new Rebex.Net.TlsException(AlertDescription3.DecodeError, "Invalid ClientHello message.");

		body = new byte[length - 4];
		Array.Copy(buffer, offset + 4, body, 0, body.Length);

		// Skips version and random, then the session id, the cipher suites and the compression
		// methods; whatever follows is the extension list with its 2-byte length.
		int position = 2 + 32;
		position = SkipVector(position, 1);
		position = SkipVector(position, 2);
		position = SkipVector(position, 1);

		if (position == body.Length) {
			extensionsBuffer = null;
			return;
		}

		int end = SkipVector(position, 2);
		if (end != body.Length)
			throw new Rebex.Net.TlsException(AlertDescription3.DecodeError, "Invalid ClientHello message.");

		extensionsBuffer = new byte[end - position - 2];
		Array.Copy(body, position + 2, extensionsBuffer, 0, extensionsBuffer.Length);
	}

	/// <summary>
	/// The extension list without its length prefix, or null when the message has none.
	/// </summary>
	public byte[] ExtensionsBuffer {
		get { return extensionsBuffer; }
	}

	public override int Length {
		get { return 4 + body.Length; }
	}

	public override void CopyTo(byte[] array, int index) {
		base.CopyTo(array, index);
		Array.Copy(body, 0, array, index + 4, body.Length);
	}

	/// <summary>
	/// Returns the position after the vector at position whose length prefix has lengthSize bytes.
	/// </summary>
	private int SkipVector(int position, int lengthSize) {
		if (position + lengthSize > body.Length)
			throw new Rebex.Net.TlsException(AlertDescription3.DecodeError, "Invalid ClientHello message.");

		int vectorLength = lengthSize == 1 ? body[position] : (body[position] << 8) | body[position + 1];
		position += lengthSize + vectorLength;
		if (position > body.Length)
			throw new Rebex.Net.TlsException(AlertDescription3.DecodeError, "Invalid ClientHello message.");

		return position;
	}
}
