/*
 * Handles a ClientHello received by a TLS 1.3 server and decides the next handshake state. The
 * message passes through a chain of result-returning steps: legacy version and compression checks,
 * SNI and ALPN parsing, then selection of cipher suite, resumption ticket, key-exchange group and
 * signature algorithms, all matched against server settings taken from the earlier handshake-start
 * pseudo message. The first failing step ends the chain with a TLS error. If there is no usable
 * key share and no PSK-only resumption, a HelloRetryRequest is sent and control returns to the
 * ServerStart state; otherwise the negotiated parameters move on to the ServerNegotiated state.
 * Clients that do not offer TLS 1.3 are handed off through a downgrade error.
 */
using Rebex;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Cryptography;
using System.Linq;

/// <summary>
/// A state class.
/// </summary>
internal class ServerReceivedClientHelloState : HandshakeConnectionState
{
	/// <summary>
	/// Error texts are appended after a "ClassName/methodName - " prefix when the matching TLS
	/// error is built, so each failure names the check that produced it.
	/// </summary>
	private const string SupportedVersionExtensionInvalidCount = "SupportedVersions extension - invalid number of extensions (expected 1).";
	private const string SupportedVersionExtensionBadVersionReference = "SupportedVersions extension - SupportedVersions does not have valid Versions property.";
	private const string SupportedVersionExtensionBadVersionValue = "SupportedVersions extension - expected Tls13 version.";
	public const string NoCommonCipherSuiteMessage = "No common cipher suite found.";
	public const string UpdatedClientHelloCipherSuiteMessage = "(Updated second) ClientHello does not contain cipher suite selected by the HelloRetryRequest message.";
	public const string NoCommonNamedGroupMessage = "No common named group found.";
	public const string NoCommonSignatureAlgorithmsMessage = "No common signature algorithms.";
	private const string KeyShareInvalidCount = "KeyShare extension - invalid number of extensions (expected 1).";
	private const string SupportedGroupsInvalidCount = "SupportedGroups (named group) extension - invalid number of extensions (expected 1).";
	private const string SupportedGroupInvalidCountHandleKeyShareNonEmpty = "SupportedGroups (named group) extension - invalid number of extensions (expected 1 because Key Share Extension is not empty).";
	private const string SignatureAlgorithmsInvalidCount = "Signature algorithms extension - invalid number of extensions (expected 1).";
	private const string LegacyCompressionMethodInvalidCount = "ClientHello.LegacyCompressionMethods must contain exactly one byte, set to zero.";
	private const string PskExtensionMustBeLast = "PresharedKey must be the last extension in the ClientHello.";
	private const string PskModeInvalidCount = "PresharedKey exchange modes extension  - invalid number of extensions (expected 1 beacuse PresharedKeyExtension is present).";
	private const string LegacyProtocolVersionInvalid = "The ClientHello legacy_version field must be set to 0x0303 (TLS 1.2).";
	private const string AlpnEmptyExtensionDataNotAllowed = "Application-Layer Protocol Negotiation extension (ALPN) - empty extension data is not allowed.";
	private const string SniEmptyExtensionDataNotAllowed = "Server Name Indication extension (SNI) - empty extension data is not allowed.";
	private const string SniDuplicatedServerNameType = "Server Name Indication extension - server name types shall be unique.";
	private const string SupportedGroupsInvalidKeyShare = "KeyShare extension - invalid client key share (public key).";

	/// <summary>
	/// Maps the chosen cipher suite to a hash algorithm id and creates that hash; used for ticket
	/// matching, the HelloRetryRequest transcript hash and the negotiated parameters.
	/// </summary>
	private readonly HashServiceProvider hashServiceProvider;
	/// <summary>
	/// Ticket store searched by PSK identity; a ticket that is selected is removed from it, so each
	/// ticket resumes at most one handshake.
	/// </summary>
	private readonly CachedSession serverPskSessionTicketService;
	/// <summary>
	/// Receives the server name, the offered application protocols and a new-session flag once
	/// negotiation succeeds without a retry.
	/// </summary>
	private readonly HandlerBase clientHelloNotifyService;
	/// <summary>
	/// Checks that the client's public key share is valid for its group before the share is
	/// accepted; unlike the other dependencies it is not checked for null here.
	/// </summary>
	private readonly KeyPairGenerator keyPairGenerator;

	public ServerReceivedClientHelloState(
		HandshakeContext3 handshakeContext,
		MessageSerializer messageSerializer,
		HandshakeConnectionState parentState,
		HashServiceProvider hashServiceProvider,
		CachedSession serverPskSessionTicketService,
		HandlerBase clientHelloNotifyService,
		KeyPairGenerator keyPairGenerator)
		: base(
			  handshakeContext,
			  messageSerializer,
			  parentState,
			  StateId.ServerReceivedClientHello)
	{
		// The first three dependencies are required, so a missing one fails at construction rather
		// than in the middle of a handshake.
		this.hashServiceProvider = hashServiceProvider ?? throw new System.ArgumentNullException(nameof(hashServiceProvider));
		this.serverPskSessionTicketService = serverPskSessionTicketService ?? throw new System.ArgumentNullException(nameof(serverPskSessionTicketService));
		this.clientHelloNotifyService = clientHelloNotifyService ?? throw new System.ArgumentNullException(nameof(clientHelloNotifyService));
		this.keyPairGenerator = keyPairGenerator;
	}

	/// <summary>
	/// On entry the base dispatch runs first; its next state is then dropped, and the latest
	/// ClientHello is run through ProcessMessage, whose resulting state is the one returned.
	/// </summary>
	protected override Tls13Result<NextState> DispatchMessage(EntryStatePseudoMessage message)
	{
		return base.DispatchMessage(message)
			.Map(nextState => LatestClientHello.Unwrap())
			.BindThenMap(clientHello => ProcessMessage(clientHello), (clientHello, nextState) => nextState);
	}

	/// <summary>
	/// Each step returns a result; BindThenMap runs the next step only on success and carries
	/// earlier values forward in a growing anonymous object, so the first error short-circuits
	/// everything after it.
	/// </summary>
	protected override Tls13Result<NextState> DispatchMessage(ClientHelloMessage2 message)
	{
		// Order matters: version, compression and extension checks fail fast before anything is
		// negotiated; the cipher suite must be known before ticket lookup, because the ticket's
		// hash must match it, and the ticket before the group, because PSK-only resumption can
		// drop the key share and supported-groups requirements.
		// A client that does not offer TLS 1.3 is handed over to the TLS 1.0-1.2 engine.
		if (!offersTls13(message))
			return requireDowngrade(message);

		// From the supported-versions check on, legacyVersion holds the version negotiated (TLS 1.3).
		return checkLegacyVersion(message)
			.BindThenMap(legacyVersion => checkSupportedVersionExtension(message), (legacyVersion, supportedVersion) => supportedVersion)
			.BindThenMap(legacyVersion => checkLegacyCompression(message), (legacyVersion, legacyCompressionMethods) => legacyVersion)
			.BindThenMap(legacyVersion => parseSniExtension(message), (legacyVersion, sniExtension) => new { legacyVersion, sniExtension })
			.BindThenMap(x => parseAlpnExtension(message), (x, alpnExtension) => new { x.legacyVersion, x.sniExtension, alpnExtension })
			.Map(x =>
			{
				// The handshake-start pseudo message is expected to be recorded before any
				// ClientHello arrives; Unwrap relies on that. Its Settings hold the server's
				// cipher suites, groups and signature algorithms that the client's lists are
				// intersected with.
				var startPseudoMessage = GetMessage<ServerHandshakeStartMessage>(HandshakeType2.ServerHandshakeStart).Unwrap();
				return new { x.legacyVersion, x.sniExtension, x.alpnExtension, startPseudoMessage, handshakeSettings = startPseudoMessage.Settings };
			})
			.BindThenMap(
				x => selectCipherSuite(message, x.handshakeSettings),
				(x, cipherSuite) => new { x.legacyVersion, x.sniExtension, x.alpnExtension, x.startPseudoMessage, x.handshakeSettings, cipherSuite })
			.BindThenMap(
				x => trySelectPskSessionTicket(message, x.cipherSuite, x.sniExtension),
				(x, pskSessionTicket) => new { x.legacyVersion, x.sniExtension, x.alpnExtension, x.startPseudoMessage, x.handshakeSettings, x.cipherSuite, pskSessionTicket })
			.BindThenMap(
				x => selectNamedGroup(message, x.handshakeSettings, x.pskSessionTicket, keyPairGenerator),
				(x, namedGroup) => new { x.legacyVersion, x.sniExtension, x.alpnExtension, x.startPseudoMessage, x.handshakeSettings, x.cipherSuite, x.pskSessionTicket, namedGroup })
			.BindThenMap(
				x => selectSignatureAlgorithms(message, x.handshakeSettings),
				(x, signatureAlgorithms) => new { x.legacyVersion, x.sniExtension, x.alpnExtension, x.startPseudoMessage, x.cipherSuite, x.pskSessionTicket, x.namedGroup, signatureAlgorithms })
			.BindThenMap(
				x => selectCertSignatureAlgorithms(message, x.signatureAlgorithms.Signatures),
				(x, certSignatureAlgorithms) => new { x.legacyVersion, x.sniExtension, x.alpnExtension, x.startPseudoMessage, x.cipherSuite, x.pskSessionTicket, x.namedGroup, x.signatureAlgorithms, certSignatureAlgorithms })
			.Map(x =>
			{
				// The retry decision is made only after every parameter is chosen, so a
				// HelloRetryRequest always names a cipher suite and group that both sides support.
				var isHelloRetryRequestRequired = isHelloRetryRequired(x.namedGroup, x.pskSessionTicket);
				logNegotiatingMessage(isHelloRetryRequestRequired, x.legacyVersion, x.namedGroup, x.cipherSuite, x.pskSessionTicket);
				return new { negotiation = x, isHelloRetryRequestRequired };
			})
			.BindThenMap(
				x => createTransitionResult(
					message,
					x.negotiation.legacyVersion,
					x.negotiation.cipherSuite,
					x.negotiation.namedGroup,
					x.negotiation.pskSessionTicket,
					x.negotiation.signatureAlgorithms.CertSignatures,
					x.negotiation.certSignatureAlgorithms,
					x.negotiation.startPseudoMessage,
					x.negotiation.sniExtension,
					x.negotiation.alpnExtension,
					x.isHelloRetryRequestRequired),
				(x, nextState) => nextState);
	}

	/// <summary>
	/// SNI is optional, but when present it must list at least one name and no name type twice; a
	/// duplicate type fails with IllegalParameter.
	/// </summary>
	private static Tls13Result<Optional<ServerNameListExtension>> parseSniExtension(ClientHelloMessage2 message)
	{
		var sniExtension = message.Find(ExtensionType.ServerName);

		if (sniExtension.IsNone)
		{
			return OptionalFactory.None<ServerNameListExtension>();
		}

		var serverNames = sniExtension.Unwrap().AsType<ServerNameListExtension>();
		if (serverNames.IsEmptyNameList())
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(parseSniExtension)} - {SniEmptyExtensionDataNotAllowed}");
		}

		if (!serverNames.HasUniqueNameTypes)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(parseSniExtension)} - {SniDuplicatedServerNameType}");
		}

		return OptionalFactory.Some(serverNames);
	}

	/// <summary>
	/// ALPN is optional, but when present it must be in client form with a non-empty protocol list;
	/// either failure gets the same IllegalParameter error.
	/// </summary>
	private static Tls13Result<Optional<AlpnExtension>> parseAlpnExtension(ClientHelloMessage2 message)
	{
		var alpnExtension = message.Find(ExtensionType.ApplicationLayerProtocolNegotiation);

		if (alpnExtension.IsNone)
		{
			return Optional<AlpnExtension>.None;
		}

		var alpn = alpnExtension.Unwrap().AsType<AlpnExtension>();
		if (!alpn.IsClientSide ||
			alpn.ProtocolNames.IsEmpty)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(parseAlpnExtension)} - {AlpnEmptyExtensionDataNotAllowed}");
		}

		return OptionalFactory.Some(alpn);
	}

	/// <summary>
	/// Returns Unit so it can run inside the Map chain; it writes only log output and changes no
	/// state.
	/// </summary>
	private Unit logNegotiatingMessage(bool isHelloRetryRequestRequired, ProtocolVersion3 version, NamedGroupSelection namedGroup, StandardCipherSuite cipherSuite, Optional<PskTicketBinding> pskSessionTicket)
	{
		if (isHelloRetryRequestRequired)
		{
			Logger.Write(LogLevel.Info, "TLS", "Sending Hello Retry Request.");
			return Unit.Value;
		}

		LogWriter.WriteFormat(Logger, LogLevel.Info, "TLS", "Negotiating {0}, {1}, {2}.", new object[] { TlsHelpers.GetTlsVersionDisplayName(version), TlsHelpers.GetKeyExchangeDescription(namedGroup.NamedGroup), TlsHelpers.ToLongString(cipherSuite) });

		if (pskSessionTicket.IsNone)
		{
			return Unit.Value;
		}

		// The mode is inferred rather than read from the client: if a key share was selected the
		// resumption also does a fresh key exchange (psk_dhe_ke), otherwise it is PSK-only
		// (psk_ke).
		var pskMode = namedGroup.KeyShareEntry.IsSome ? PskKeyExchangeMode.psk_dhe_ke : PskKeyExchangeMode.psk_ke;
		LogWriter.WriteFormat(Logger, LogLevel.Info, "TLS", "Resuming session using PSK ticket in {0} mode.", TlsHelpers.GetPskKeyExchangeModeDescription(pskMode));

		// The ticket dates are only formatted when verbose logging is on.
		if (LogWriter.IsEnabled(Logger, LogLevel.Verbose))
		{
			var ticket = pskSessionTicket.Unwrap().SessionTicket;
			Logger.Write(LogLevel.Verbose, "TLS", StringFormatter.Format("PSK session ticket (created: {0:yyyy-MM-dd HH:mm:ss}, valid to: {1:yyyy-MM-dd HH:mm:ss}).", ticket.CreationDate, ticket.ValidUntil));
		}

		return Unit.Value;
	}

	/// <summary>
	/// Returns None (no resumption, not an error) when no usable ticket is found; errors come only
	/// from a malformed PSK offer.
	/// </summary>
	private Tls13Result<Optional<PskTicketBinding>> trySelectPskSessionTicket(ClientHelloMessage2 message, StandardCipherSuite selectedCipherSuite, Optional<ServerNameListExtension> sniExtension)
	{
		var resumptionOptions = ConnectionOptions.SessionResumption;
		// With no resumption options configured, a server name is required, so an SNI-less client
		// never resumes by default.
		bool requireServerName = resumptionOptions.IsNone || resumptionOptions.Unwrap().RequireServerName;

		if (sniExtension.IsNone && requireServerName)
		{
			return OptionalFactory.None<PskTicketBinding>();
		}

		var preSharedKeyExtensionOption = message.Find(ExtensionType.PreSharedKey);
		if (preSharedKeyExtensionOption.IsNone)
		{
			return OptionalFactory.None<PskTicketBinding>();
		}

		// The pre_shared_key extension must be the final extension of the ClientHello; any other
		// position is IllegalParameter.
		var tmpExt = message.Last;
		if (tmpExt.IsNone || tmpExt.Unwrap().ExtensionType != ExtensionType.PreSharedKey)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(trySelectPskSessionTicket)} - {PskExtensionMustBeLast}");
		}

		// Offering a PSK without the psk_key_exchange_modes extension is a HandshakeFailure,
		// because no mode could be chosen.
		var preSharedKeyExchangeModesExtension = message.Find(ExtensionType.PskKeyExchangeModes);
		if (preSharedKeyExchangeModesExtension.IsNone)
		{
			return Tls13Error.HandshakeFailure($"{nameof(ServerReceivedClientHelloState)}/{nameof(trySelectPskSessionTicket)} - {PskModeInvalidCount}");
		}

		var pskModes = preSharedKeyExchangeModesExtension.Unwrap().AsType<PskKeyExchangeModesExtension>();
		var pskIdentities = preSharedKeyExtensionOption.Unwrap().AsType<PreSharedKeyExtension>();
		// A ticket can only resume under the hash of the cipher suite already chosen, which is why
		// cipher suite selection runs before this step.
		var hashAlgorithm = hashServiceProvider.GetHashAlgorithmIdForCipherSuite(selectedCipherSuite);
		var offeredPsks = pskIdentities.OfferedPsks;

		// Identities are tried in client order and the first match wins; its binder is taken from
		// the same index. Because the filter short-circuits, MarkUsed is only called on a ticket
		// whose hash matches and that is valid. Example: identities [A, B] where A is unknown and
		// B matches gives a binding with index 1 and B's binder.
		return offeredPsks.Identities
			.Select((identity, index) => serverPskSessionTicketService.FindSession(identity.Identity)
				.Filter(ticket => ticket.SessionData.HashingAlgorithmId == hashAlgorithm && ticket.IsValid && ticket.MarkUsed())
				.Map(ticket => new PskTicketBinding(ticket, pskIdentities.OfferedPsks.Binders[index], index, pskModes)))
			.FirstOrDefault(binding => binding.IsSome)
			.Map(binding =>
			{
				// The ticket is removed before the server-name check, so a ticket rejected below
				// for a name mismatch is consumed as well.
				serverPskSessionTicketService.RemoveSession(binding.SessionTicket.Ticket.Ticket);

				// When names are not required and the client sent no SNI, the ticket is accepted
				// without comparing names.
				if (!requireServerName && sniExtension.IsNone)
				{
					return binding;
				}

				var serverNames = sniExtension.Unwrap();
				// Otherwise at least one name stored with the ticket must appear in the client's
				// SNI list; if none does, the mapping yields null instead of the binding.
				if (binding.SessionTicket.SessionData.ServerNames.Intersect(serverNames.ServerNames).Any())
				{
					return binding;
				}

				return null;
			});
	}

	/// <summary>
	/// Only a missing supported_versions extension, or one in request form that lacks TLS 1.3,
	/// counts as not offering TLS 1.3. An extension not in request form returns true here so that
	/// checkSupportedVersionExtension rejects it with IllegalParameter instead of downgrading.
	/// </summary>
	private static bool offersTls13(ClientHelloMessage2 message)
	{
		var supportedVersionsExtensions = message.Find(ExtensionType.SupportedVersions);
		if (supportedVersionsExtensions.IsNone)
			return false;

		var supportedVersionsExtension = supportedVersionsExtensions.Unwrap().AsType<SupportedVersionsExtension>();
		return !supportedVersionsExtension.IsRequest || supportedVersionsExtension.ContainsTls13();
	}

	/// <summary>
	/// Ends the TLS 1.3 handshake without an alert: the error carries the ClientHello as received
	/// and the version the client asks for, for the socket to replay with its classic core.
	/// </summary>
	private static Tls13Result<NextState> requireDowngrade(ClientHelloMessage2 message)
	{
		// The version handed over is capped at TLS 1.2: a legacy version above TLS 1.2 becomes TLS
		// 1.2, while a lower one such as TLS 1.0 is kept.
		var version = (ushort)message.LegacyVersion > (ushort)ProtocolVersion3.Tls12 ? ProtocolVersion3.Tls12 : message.LegacyVersion;
		// The raw ClientHello bytes are copied so the handoff keeps the message exactly as
		// received.
		var downgrade = new Rebex.Net.Tls13.Compatibility.Tls13DowngradeRequiredException(EndPointRole.Client, version, message.RawPayload.Copy(), new ByteSegment<byte>(new byte[0]));
		return new Tls13Error(Optional<Alert>.None, downgrade, downgrade.Message, true);
	}

	/// <summary>
	/// Returns TLS 1.3 as the negotiated version; missing extension is MissingExtension, wrong form
	/// IllegalParameter, and a list without TLS 1.3 HandshakeFailure.
	/// </summary>
	private static Tls13Result<ProtocolVersion3> checkSupportedVersionExtension(ClientHelloMessage2 message)
	{
		var supportedVersionsExtensions = message.Find(ExtensionType.SupportedVersions);
		if (supportedVersionsExtensions.IsNone)
		{
			return Tls13Error.MissingExtension($"{nameof(ServerReceivedClientHelloState)}/{nameof(checkSupportedVersionExtension)} - {SupportedVersionExtensionInvalidCount}");
		}

		var supportedVersionsExtension = supportedVersionsExtensions.Unwrap().AsType<SupportedVersionsExtension>();

		if (!supportedVersionsExtension.IsRequest)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(checkSupportedVersionExtension)} - {SupportedVersionExtensionBadVersionReference}");
		}

		if (supportedVersionsExtension.ContainsTls13())
		{
			return ProtocolVersion3.Tls13;
		}

		return Tls13Error.HandshakeFailure($"{nameof(ServerReceivedClientHelloState)}/{nameof(checkSupportedVersionExtension)} - {SupportedVersionExtensionBadVersionValue}");
	}

	/// <summary>
	/// The list must be exactly one zero byte: [0] passes, while [] or [0, 1] fail with
	/// IllegalParameter.
	/// </summary>
	private static Tls13Result<ByteSegment<byte>> checkLegacyCompression(ClientHelloMessage2 message)
	{
		var legacyCompressionMethods = message.LegacyCompressionMethods;
		if (legacyCompressionMethods.Length == 1 && legacyCompressionMethods[0] == 0)
		{
			return message.LegacyCompressionMethods;
		}

		return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(checkLegacyCompression)} - {LegacyCompressionMethodInvalidCount}");
	}

	/// <summary>
	/// Only the TLS 1.2 value passes; a ClientHello whose legacy version field is any other value,
	/// including TLS 1.3, is rejected with IllegalParameter.
	/// </summary>
	private static Tls13Result<ProtocolVersion3> checkLegacyVersion(ClientHelloMessage2 message)
	{
		if (message.LegacyVersion != ProtocolVersion3.Tls12)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(checkLegacyVersion)} - {LegacyProtocolVersionInvalid}");
		}

		return message.LegacyVersion;
	}

	/// <summary>
	/// Either sends a HelloRetryRequest and goes back to ServerStart, or notifies the handler and
	/// builds the parameters for ServerNegotiated.
	/// </summary>
	private Tls13Result<NextState> createTransitionResult(
		ClientHelloMessage2 clientHelloMessage,
		ProtocolVersion3 selectedVersion,
		StandardCipherSuite selectedCipherSuite,
		NamedGroupSelection selectedNamedGroup,
		Optional<PskTicketBinding> selectedPskSessionTicket,
		ByteSegment<SignatureScheme3> commonSignatureAlgorithms,
		ByteSegment<SignatureScheme3> commonSignatureAlgorithmsCert,
		ServerHandshakeStartMessage startPseudoMessage,
		Optional<ServerNameListExtension> sniExtension,
		Optional<AlpnExtension> alpnExtension,
		bool isHelloRetryRequestRequired)
	{
		if (isHelloRetryRequestRequired)
		{
			// The synthetic transcript-hash step's returned value is not kept; a failure there
			// stops the chain before the retry is serialized and handled.
			return createHelloRetryRequest(clientHelloMessage, selectedCipherSuite, selectedNamedGroup.NamedGroup.Value)
				.BindThenMap(helloRetryRequest => clientHelloUseTranscriptHash(clientHelloMessage, selectedCipherSuite), (helloRetryRequest, transcriptHash) => helloRetryRequest)
				.BindThenMap(helloRetryRequest => SerializeMessage(helloRetryRequest), (helloRetryRequest, serialized) => helloRetryRequest)
				.BindThenMap(helloRetryRequest => HandleMessage(helloRetryRequest), (helloRetryRequest, handled) => helloRetryRequest)
				.Map(helloRetryRequest => new NextState(
					StateHistory.Single(state => state.StateId == StateId.ServerStart),
					helloRetryRequest));
		}

		var alpnExt = createAlpnExt(sniExtension, alpnExtension, selectedPskSessionTicket);
		// The notification is started without being awaited, so negotiation continues regardless
		// of when the handler finishes.
		clientHelloNotifyService.InvokeAsync(alpnExt);

		// The server name and application protocols passed on are read from the same object handed
		// to the notification handler.
		var serverNegotiatedParams = new ServerNegotiatedParams(
			selectedVersion,
			selectedCipherSuite,
			hashServiceProvider.GetHashAlgorithmIdForCipherSuite(selectedCipherSuite),
			selectedNamedGroup.KeyShareEntry,
			selectedPskSessionTicket,
			commonSignatureAlgorithms,
			commonSignatureAlgorithmsCert,
			startPseudoMessage,
			sniExtension,
			alpnExt.ServerName,
			alpnExt.ApplicationProtocols);

		return new NextState(StateFactory.CreateNextState(this, StateId.ServerNegotiated, Profile), serverNegotiatedParams);
	}

	/// <summary>
	/// The new-session flag is true exactly when no resumption ticket was selected.
	/// </summary>
	private static HandshakeMessage createAlpnExt(Optional<ServerNameListExtension> sniExtension, Optional<AlpnExtension> alpnExtension, Optional<PskTicketBinding> selectedPskSessionTicket)
	{
		string sniMatch = getSniMatch(sniExtension);
		OneOrMany<string> negotiatedProtocol = getAlpnMatch(alpnExtension);
		bool isNewSession = selectedPskSessionTicket.IsNone;

		return new HandshakeMessage(sniMatch, negotiatedProtocol, isNewSession);
	}

	/// <summary>
	/// Returns the first server name's value; parseSniExtension has already rejected empty lists,
	/// so index 0 exists whenever the extension is present.
	/// </summary>
	private static string getSniMatch(Optional<ServerNameListExtension> sniExtension)
	{
		if (sniExtension.IsNone)
		{
			return null;
		}

		var sniValue = sniExtension.Unwrap().ServerNames;

		var sni = sniValue[0];
		return sni.Value;
	}

	/// <summary>
	/// Returns every protocol the client offered, not a single selected one; an absent or
	/// non-client-form extension gives an empty set.
	/// </summary>
	private static OneOrMany<string> getAlpnMatch(Optional<AlpnExtension> alpnExtension)
	{
		if (alpnExtension.IsNone ||
			!alpnExtension.Unwrap().IsClientSide)
		{
			return OneOrManyFactory.Empty<string>();
		}

		return alpnExtension.Unwrap().ProtocolNames;
	}

	/// <summary>
	/// Retry is needed only without a key share for the chosen group. Examples: share present gives
	/// false; no share and no ticket gives true; no share but a ticket whose key schedule has
	/// psk_ke gives false (PSK-only resumption); no share and a ticket without psk_ke gives true.
	/// </summary>
	private static bool isHelloRetryRequired(NamedGroupSelection namedGroup, Optional<PskTicketBinding> pskSessionTicket)
	{
		if (namedGroup.KeyShareEntry.IsSome)
		{
			return false;
		}

		if (pskSessionTicket.IsNone)
		{
			return true;
		}

		return !pskSessionTicket.Unwrap().KeySchedule.HasPskKe();
	}

	/// <summary>
	/// A second HelloRetryRequest in one handshake is refused as an unexpected message, since a
	/// retry was already sent.
	/// </summary>
	private Tls13Result<ServerHelloMessage2> createHelloRetryRequest(ClientHelloMessage2 clientHelloMessage, StandardCipherSuite selectedCipherSuite, NamedGroup2 selectedNamedGroup)
	{
		if (HelloRetryRequest.IsSome)
		{
			return Tls13Error.DefaultUnexpectedMessage();
		}

		// Shaped like a ServerHello: legacy version TLS 1.2, the fixed HelloRetryRequest random,
		// the client's session id echoed, the chosen cipher suite and compression 0.
		return new ServerHelloMessage2(
			ProtocolVersion3.Tls12,
			Tls13Labels.HelloRetryRequestHash,
			clientHelloMessage.SessionId,
			(ushort)selectedCipherSuite,
			0,
			createHelloRetryRequestExtensions(selectedNamedGroup));
	}

	/// <summary>
	/// Carries supported_versions set to TLS 1.3 and a key share naming only the group the client
	/// must send a share for.
	/// </summary>
	private static ExtensionCollection createHelloRetryRequestExtensions(NamedGroup2 selectedNamedGroup)
	{
		var extensions = ExtensionCollection.Rent();
		extensions.Add2(new SupportedVersionsExtension(ProtocolVersion3.Tls13, HandshakeType2.ServerHello));
		extensions.Add2(new HelloRetryKeyShare(selectedNamedGroup, HandshakeType2.ServerHello));
		return extensions;
	}

	/// <summary>
	/// Uses the hash of the chosen cipher suite; the hash object is disposed once the synthetic
	/// transcript hash is produced.
	/// </summary>
	private Tls13Result<ClientHelloMessage2> clientHelloUseTranscriptHash(ClientHelloMessage2 clientHelloMessage, StandardCipherSuite selectedCipherSuite)
	{
		var hashingAlgorithmId = hashServiceProvider.GetHashAlgorithmIdForCipherSuite(selectedCipherSuite);
		using (var hashingAlgorithm = hashServiceProvider.CreateHashingAlgorithm(hashingAlgorithmId))
		{
			return clientHelloMessage.WithSynteticTranscriptHash(hashingAlgorithm);
		}
	}

	/// <summary>
	/// Returns the client's full list as Signatures and its intersection with the server settings
	/// as CertSignatures; an empty intersection is HandshakeFailure. The intersection keeps the
	/// server's order, since the server list is the first sequence.
	/// </summary>
	private static Tls13Result<SignatureSelection> selectSignatureAlgorithms(ClientHelloMessage2 message, ClientHelloMessage handshakeSettings)
	{
		var sigAlgorithmsExtension = message.Find(ExtensionType.SignatureAlgorithms);

		if (sigAlgorithmsExtension.IsNone)
		{
			return Tls13Error.MissingExtension($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectSignatureAlgorithms)} - {SignatureAlgorithmsInvalidCount}");
		}

		var supportedSigAlgs = sigAlgorithmsExtension.Unwrap().AsType<SignatureAlgorithmsExtension>().SupportedSignatureAlgorithms;

		var matchingSignatureAlgorithms = ArrayExtensions.AsSpan(handshakeSettings.SignatureAlgorithms
			.Intersect(supportedSigAlgs)
			.ToArray());

		if (matchingSignatureAlgorithms.IsEmpty)
		{
			return Tls13Error.HandshakeFailure($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectSignatureAlgorithms)} - {NoCommonSignatureAlgorithmsMessage}");
		}

		return new SignatureSelection(supportedSigAlgs, matchingSignatureAlgorithms);
	}

	/// <summary>
	/// Without signature_algorithms_cert the given list is reused; when present, the client's list
	/// is returned as sent, without intersecting it with the server settings.
	/// </summary>
	private static Tls13Result<ByteSegment<SignatureScheme3>> selectCertSignatureAlgorithms(ClientHelloMessage2 message, ByteSegment<SignatureScheme3> signatureAlgorithms)
	{
		var sigAlgorithmsExtension = message.Find(ExtensionType.SignatureAlgorithmsCert);

		if (sigAlgorithmsExtension.IsNone)
		{ // Not present. Use same algorithms for cert.
			return signatureAlgorithms;
		}

		return sigAlgorithmsExtension.Unwrap().AsType<SignatureAlgorithmsExtension>().SupportedSignatureAlgorithms;
	}

	/// <summary>
	/// After a HelloRetryRequest the suite is fixed and only needs to appear in the new
	/// ClientHello. Otherwise the client's order decides: if the client lists B then A and the
	/// server supports both, B is chosen.
	/// </summary>
	private Tls13Result<StandardCipherSuite> selectCipherSuite(ClientHelloMessage2 message, ClientHelloMessage handshakeSettings)
	{
		// Zero marks "no retry suite", so the retry branch below runs only when a retry was sent
		// with a non-zero suite.
		const ushort InvalidCipherSuite = 0;
		ushort selectedhelloRetryRequestCipherSuite = InvalidCipherSuite;
		if (HelloRetryRequest.IsSome)
		{ // This happens when HelloRetryRequest was sent as an answer to ClientHello.
			selectedhelloRetryRequestCipherSuite = HelloRetryRequest.Unwrap().CipherSuite;
		}

		if (selectedhelloRetryRequestCipherSuite != InvalidCipherSuite)
		{
			// We have been here and already sent HelloRetryRequest.
			// In that case the chosen cipher suite in that updated ClientHello message shall be the same as chosen cipher sent in HelloRetryRequest message.
			var tmpCipherSuite = message.CipherSuite;
			if (tmpCipherSuite.Contains(selectedhelloRetryRequestCipherSuite) == false)
			{
				return Tls13Error.HandshakeFailure($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectCipherSuite)} - {UpdatedClientHelloCipherSuiteMessage}");
			}

			// We are in Hello Retry Request state and cipher suite was negotiated.
			return (StandardCipherSuite)selectedhelloRetryRequestCipherSuite;
		}
		else
		{
			// We were not in Hello Retry Request state, all cipher suites are possible.
			var commonCipherSuites = handshakeSettings.RawCipherSuites;
			var tmpCipherSuite = message.CipherSuite;
			foreach (var cipherSuite in tmpCipherSuite)
			{
				if (commonCipherSuites.Contains(cipherSuite))
				{
					return (StandardCipherSuite)cipherSuite;
				}
			}
		}

		return Tls13Error.HandshakeFailure($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectCipherSuite)} - {NoCommonCipherSuiteMessage}");
	}

	/// <summary>
	/// Group order follows the client's supported_groups list, because Intersect keeps the order of
	/// its first sequence. Example: client [x25519, secp256r1], server [secp256r1, x25519] gives
	/// x25519; if the client only sent a secp256r1 share, x25519 is returned with no share and a
	/// retry follows.
	/// </summary>
	private static Tls13Result<NamedGroupSelection> selectNamedGroup(ClientHelloMessage2 message, ClientHelloMessage handshakeSettings, Optional<PskTicketBinding> selectedPskSessionTicket, KeyPairGenerator keyPairGenerator)
	{
		var supportedGroupsExtensionOption = message.Find(ExtensionType.SupportedGroups);
		var keyShareExtensionHelloOption = message.Find(ExtensionType.KeyShare);

		if (keyShareExtensionHelloOption.IsNone)
		{
			return Tls13Error.MissingExtension($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectNamedGroup)} - {KeyShareInvalidCount}");
		}

		var keyShareExtension = keyShareExtensionHelloOption.Unwrap().AsType<KeyShareExtension>();

		// A missing supported_groups is tolerated only for a PSK-only capable ticket with an empty
		// key share; then no group is chosen. With any key share entries present it is still
		// MissingExtension.
		if (supportedGroupsExtensionOption.IsNone)
		{
			if (selectedPskSessionTicket.IsNone || !selectedPskSessionTicket.Unwrap().KeySchedule.HasPskKe())
			{
				return Tls13Error.MissingExtension($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectNamedGroup)} - {SupportedGroupsInvalidCount}");
			}
		}

		if (supportedGroupsExtensionOption.IsNone)
		{
			if (keyShareExtension.Entries.IsEmpty)
			{
				// A null group here never reaches createHelloRetryRequest, because this case
				// requires a psk_ke ticket and isHelloRetryRequired then returns false.
				return new NamedGroupSelection(null, Optional<KeyShareEntry>.None);
			}
		}

		if (supportedGroupsExtensionOption.IsNone)
		{
			if (!keyShareExtension.Entries.IsEmpty)
			{
				return Tls13Error.MissingExtension($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectNamedGroup)} - {SupportedGroupInvalidCountHandleKeyShareNonEmpty}");
			}
		}

		var supportedGroupsExtension = supportedGroupsExtensionOption.Unwrap().AsType<SupportedGroups2>();
		var supportedNamedGroups = supportedGroupsExtension.Groups.Intersect(handshakeSettings.SupportedGroups).ToArray();
		if (supportedNamedGroups.Any() == false)
		{
			return Tls13Error.HandshakeFailure($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectNamedGroup)} - {NoCommonNamedGroupMessage}");
		}

		var selectedNamedGroup = supportedNamedGroups[0];

		// Only shares for the selected group are considered; shares for other groups are ignored.
		var keyShares = keyShareExtension.Entries.Where(ns => ns.Group == selectedNamedGroup);
		if (keyShares.Any() == false)
		{
			return new NamedGroupSelection(selectedNamedGroup, Optional<KeyShareEntry>.None);
		}

		// NOTE: the implementation accepts only one share
		if (keyShares.Count() != 1)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectNamedGroup)} - {KeyShareInvalidCount}");
		}

		var key = keyShares.Single();
		// The share must pass validation for its group, otherwise IllegalParameter.
		if (keyPairGenerator.ValidateKey(key.Group, key.KeyExchange) == false)
		{
			return Tls13Error.IllegalParameter($"{nameof(ServerReceivedClientHelloState)}/{nameof(selectNamedGroup)} - {SupportedGroupsInvalidKeyShare}");
		}

		return new NamedGroupSelection(selectedNamedGroup, key);
	}

	/// <summary>
	/// NamedGroup is null only in the PSK-only case without supported_groups; a None KeyShareEntry
	/// means no share was sent for the group, which can trigger a retry.
	/// </summary>
	private struct NamedGroupSelection
	{
		public NamedGroupSelection(NamedGroup2? namedGroup, Optional<KeyShareEntry> keyShareEntry)
		{
			KeyShareEntry = keyShareEntry;
			NamedGroup = namedGroup;
		}

		public NamedGroup2? NamedGroup { get; private set; }

		public Optional<KeyShareEntry> KeyShareEntry { get; private set; }
	}

	/// <summary>
	/// Signatures holds the client's whole list and CertSignatures the part also in the server
	/// settings, as built by selectSignatureAlgorithms.
	/// </summary>
	private struct SignatureSelection
	{
		public SignatureSelection(ByteSegment<SignatureScheme3> signatures, ByteSegment<SignatureScheme3> certSignatures)
		{
			CertSignatures = certSignatures;
			Signatures = signatures;
		}

		public ByteSegment<SignatureScheme3> Signatures { get; private set; }

		public ByteSegment<SignatureScheme3> CertSignatures { get; private set; }
	}
}
