using System;
using System.Collections.Generic;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// The extensions of a TLS 1.3 handshake message, at most one of each type.
/// </summary>
internal interface IExtensionCollection : IDisposable
{
	IEnumerable<HandshakeExtension> Extensions { get; }

	Optional<HandshakeExtension> Last { get; }

	int ExtensionCount { get; }

	Optional<HandshakeExtension> Find(ExtensionType extensionType);

	/// <summary>
	/// Length in bytes of the encoded extensions (without the two-byte length prefix).
	/// </summary>
	int GetEncodedLength();

	bool Contains(ExtensionType extensionType);

	/// <summary>
	/// Replaces the extension of the same type.
	/// </summary>
	void Replace(HandshakeExtension extension);

	void InvalidateLength();
}
