/*
 * Lazily splits a ClientHello's raw extension bytes into HandshakeExtension objects, one per type,
 * length and data entry, read until the buffer ends.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#nullable enable

internal static class ClientHelloExtensions {
	public static IEnumerable<HandshakeExtension> EnumerateExtensions(this ClientHello2 clientHello) {
		// Checked here rather than in the iterator, so a null argument fails on the call, not on
		// first enumeration.
		if (clientHello == null) throw new ArgumentNullException(nameof(clientHello));
		return _ReadClientHelloFragments(clientHello);
	}

	static IEnumerable<HandshakeExtension> _ReadClientHelloFragments(ClientHello2 clientHello) {
		var extensions = clientHello.ExtensionsBuffer;
		if (extensions == null || extensions.Length == 0)
			yield break;

		using var reader = BufferPool2.Shared.Rent((ByteSegment<byte>)extensions);
		while (!ReaderExtensions.IsAtEnd(reader)) {
			ExtensionType type = (ExtensionType)reader.ReadUInt16();
			int start = reader.Position;
			ushort length = reader.ReadUInt16();
			// The slice starts at the length field, so data carries the 2-byte length prefix plus
			// length bytes.
			var data = reader.GetBuffer().Slice(start, length + 2);
			reader.Skip(length);
			yield return HandshakeExtension.CreateExtension(type, data, HandshakeType2.ClientHello);
		}
	}
}


#nullable restore
