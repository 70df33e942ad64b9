using System;
using System.Collections.Generic;

using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Makes the TLS 1.3 ClientHello acceptable to a TLS 1.2 (or older) server when the client allows
/// those versions too, so the handshake can go on with the classic engine after the server picks
/// an older version: the TLS 1.2 extensions and the classic cipher suites are added.
/// </summary>
internal static class ClientHelloExtensions2
{
	private const ExtensionType EcPointFormats = (ExtensionType)11;
	private const ExtensionType ExtendedMasterSecret = (ExtensionType)23;
	private const ExtensionType RenegotiationInfo = (ExtensionType)0xFF01;

	/// <summary>
	/// Adds ec_point_formats (uncompressed, RFC 8422), extended_master_secret (RFC 7627) and an
	/// empty renegotiation_info (RFC 5746) when versions before TLS 1.3 are allowed.
	/// </summary>
	public static void WriteExtensions(ConnectionTarget target, ExtensionCollection extensions)
	{
		if (target == null) throw new ArgumentNullException(nameof(target));
		if (extensions == null) throw new ArgumentNullException(nameof(extensions));

		if (!AllowsOlderVersions(target))
			return;

		// Each extension's data keeps its two-byte length prefix.
		AddExtension(extensions, EcPointFormats, new byte[] { 0x00, 0x02, 0x01, 0x00 });
		AddExtension(extensions, ExtendedMasterSecret, new byte[] { 0x00, 0x00 });
		AddExtension(extensions, RenegotiationInfo, new byte[] { 0x00, 0x01, 0x00 });
	}

	/// <summary>
	/// Returns a ClientHello that also offers the classic cipher suites the target allows, after
	/// the TLS 1.3 ones; the given hello is returned when there is nothing to add.
	/// </summary>
	public static ClientHelloMessage2 CreateClientHello(ClientHelloMessage2 clientHello, ConnectionTarget target)
	{
		if (clientHello == null) throw new ArgumentNullException(nameof(clientHello));
		if (target == null) throw new ArgumentNullException(nameof(target));

		if (!AllowsOlderVersions(target))
			return clientHello;

		var cipherSuites = new List<ushort>(clientHello.CipherSuite);
		int tls13Count = cipherSuites.Count;
		foreach (TlsCipherSuite suite in Enum.GetValues(typeof(TlsCipherSuite)))
		{
			ulong bits = (ulong)suite;
			// Only single suites are taken, not the named sets.
			if (bits == 0 || (bits & (bits - 1)) != 0 || (target.AllowedSuites & suite) != suite)
				continue;

			if (Enum.TryParse(suite.ToString(), out TlsCipherSuiteId id) && id != TlsCipherSuiteId.NULL && !cipherSuites.Contains((ushort)id))
				cipherSuites.Add((ushort)id);
		}

		if (cipherSuites.Count == tls13Count)
			return clientHello;

		// The new hello gets copies of the extensions, because the original one is disposed with
		// its own collection.
		ExtensionCollection extensions = ExtensionCollection.Rent();
		foreach (HandshakeExtension extension in clientHello.Extensions)
			extensions.Add2(extension.Copy());

		Optional<PreSharedKeyExtension> preSharedKey = clientHello.HasPreSharedKeyExtension
			? new Optional<PreSharedKeyExtension>(extensions.Find(ExtensionType.PreSharedKey).GetValue().AsType<PreSharedKeyExtension>())
			: Optional<PreSharedKeyExtension>.None;

		return new ClientHelloMessage2(clientHello.LegacyVersion, clientHello.Random, clientHello.SessionId, cipherSuites.ToArray(),
			clientHello.LegacyCompressionMethods, extensions, preSharedKey);
	}

	private static bool AllowsOlderVersions(ConnectionTarget target)
		=> (target.AllowedVersions & (TlsVersion.SSL30 | TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12)) != 0;

	private static void AddExtension(ExtensionCollection extensions, ExtensionType type, byte[] data)
	{
		if (extensions.Contains(type))
			return;

		extensions.Add2(HandshakeExtension.CreateExtension(type, data, HandshakeType2.ClientHello));
	}
}
