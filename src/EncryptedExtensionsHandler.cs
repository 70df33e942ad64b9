/*
 * Checks a TLS 1.3 server's EncryptedExtensions message on the client side and picks the handshake
 * state that follows it. DispatchMessage passes the message to HandleMessage and pairs the result
 * with the latest ClientHello and the ServerHello. It then runs three checks in order through
 * OutcomeExtensions: key selection, early data against the server's pre-shared key, and the
 * server's ALPN choice against the client's offer. Each step adds to a growing nested tuple, so
 * later steps can reach both hellos. The final value wraps the next state, which depends on
 * whether the ServerHello carries a pre-shared key.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class EncryptedExtensionsHandler : HandshakeConnectionState
{
	private const string SelectedIdentityNotZeroMessage = "ServerHello PresharedKeyExtension.SelectedIdentity is not 0, but server sends early_data extension.";

	private const string MissingPreSharedKeyMessage = "Server sends EarlyDataIndication extension, but ServerHello does not contain PresharedKeyExtension.";

	private const string UnadvertisedProtocolMessage = "Server selected application protocol not advertised by the client in the ALPN extension.";

	/// <summary>
	/// Receives the negotiated ALPN protocol name as IdentityLabel, set only after that name passes
	/// the check against the client's offer.
	/// </summary>
	private readonly TlsConnectionInfo connectionInfo;

	public EncryptedExtensionsHandler(HandshakeContext3 context, HandshakeConnectionState previousState, MessageSerializer serializer, TlsConnectionInfo tlsConnectionInfo) : base(context, serializer, previousState, StateId.sak)
	{
		if (tlsConnectionInfo == null)
		{
			throw new ArgumentNullException("tlsConnectionInfo");
		}
		connectionInfo = tlsConnectionInfo;
	}

	protected override Tls13Result<NextState> DispatchMessage(EncryptedExtensionsMessage encryptedExtensions)
	{
		// The nesting grows by one level per step, so the member paths in later lambdas depend on
		// this exact order of steps.
		var hellos = OutcomeExtensions.Map(
			OutcomeExtensions.Map(HandleMessage(encryptedExtensions), (HandshakeMessage3 handshakeMessage) => new PairValue<HandshakeMessage3, ClientHelloMessage2>(handshakeMessage, LatestClientHello.jsp())),
			(PairValue<HandshakeMessage3, ClientHelloMessage2> pair) => new gwv<PairValue<HandshakeMessage3, ClientHelloMessage2>, ServerHelloMessage2>(pair, ServerHello.jsp()));
		var keyChecked = OutcomeExtensions.BindThenMap(hellos,
			step => SelectMatchingKey(step.hny.inv, encryptedExtensions),
			(step, unit) => new gww<gwv<PairValue<HandshakeMessage3, ClientHelloMessage2>, ServerHelloMessage2>, Unit>(step, unit));
		var earlyDataChecked = OutcomeExtensions.BindThenMap(keyChecked,
			step => CheckPskEarlyData(encryptedExtensions, step.njl.hnz),
			(step, unit) => new gwx<gww<gwv<PairValue<HandshakeMessage3, ClientHelloMessage2>, ServerHelloMessage2>, Unit>, Unit>(step, unit));
		var alpnChecked = OutcomeExtensions.BindThenMap(earlyDataChecked,
			step => CheckSelectedApplicationProtocol(encryptedExtensions, step.gex.njl.hny.inv),
			(step, unit) => new gwy<gwx<gww<gwv<PairValue<HandshakeMessage3, ClientHelloMessage2>, ServerHelloMessage2>, Unit>, Unit>, Unit>(step, unit));
		var withNextState = OutcomeExtensions.Map(alpnChecked,
			step => new gwz<gwy<gwx<gww<gwv<PairValue<HandshakeMessage3, ClientHelloMessage2>, ServerHelloMessage2>, Unit>, Unit>, Unit>, Certificate2>(step, CreateNextState(step.qch.gex.njl.hnz)));
		return OutcomeExtensions.Map(withNextState, step => new NextState(step.jhz));
	}

	private Tls13Result<Unit> CheckSelectedApplicationProtocol(EncryptedExtensionsMessage encryptedExtensions, ClientHelloMessage2 clientHello)
	{
		// With no ALPN extension in EncryptedExtensions, no protocol was chosen, so the check
		// passes and connectionInfo is left unchanged.
		if (!encryptedExtensions.Contains(ExtensionType.ApplicationLayerProtocolNegotiation))
		{
			return Unit.fir;
		}
		Optional<HandshakeExtension> alpn = encryptedExtensions.Find(ExtensionType.ApplicationLayerProtocolNegotiation);
		string text = alpn.jsp().AsType<AlpnExtension>().SelectedProtocol;
		// The server may only pick a name the client listed. For example, if the client offered
		// "h2" and "http/1.1" and the server picks "spdy/3", the handshake fails with
		// illegal_parameter.
		alpn = clientHello.Find(ExtensionType.ApplicationLayerProtocolNegotiation);
		if (!alpn.jsp().AsType<AlpnExtension>().ProtocolNames.Contains(text))
		{
			return Tls13Error.IllegalParameter("ClientWaitForEncryptedExtensionsState/getSelectedApplicationProtocol - " + UnadvertisedProtocolMessage);
		}
		connectionInfo.IdentityLabel = text;
		return Unit.fir;
	}

	private static Tls13Result<Unit> CheckPskEarlyData(EncryptedExtensionsMessage encryptedExtensions, ServerHelloMessage2 serverHello)
	{
		if (!encryptedExtensions.Contains(ExtensionType.EarlyData))
		{
			return Unit.fir;
		}
		// Sending early_data means the server accepted 0-RTT. That is only valid in a
		// pre-shared-key handshake that uses the first offered identity, so the index must be 0.
		if (!serverHello.HasPreSharedKey)
		{
			return Tls13Error.IllegalParameter("ClientWaitForEncryptedExtensionsState/checkPskEarlyData - " + MissingPreSharedKeyMessage);
		}
		Optional<HandshakeExtension> preSharedKey = serverHello.Find(ExtensionType.PreSharedKey);
		if (preSharedKey.jsp().AsType<PreSharedKeyExtension>().SelectedIdentity != 0)
		{
			return Tls13Error.IllegalParameter("ClientWaitForEncryptedExtensionsState/checkPskEarlyData - " + SelectedIdentityNotZeroMessage);
		}
		return Unit.fir;
	}

	private Certificate2 CreateNextState(ServerHelloMessage2 serverHello)
	{
		// With a pre-shared key, the server sends no certificate messages, so the client waits
		// directly for Finished. Otherwise it goes on to the certificate-request state.
		return StateFactory.CreateNextState(this, (!UsesPreSharedKey(serverHello)) ? StateId.WaitCertificateRequest : StateId.ClientWaitForFinished, Profile);
	}

	private static bool UsesPreSharedKey(ServerHelloMessage2 serverHello)
	{
		return serverHello.HasPreSharedKey;
	}
}
