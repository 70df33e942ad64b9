/*
 * Acts as the client's starting handshake state: it turns a start message carrying handshake
 * settings into an outgoing ClientHello and a transition to WaitServerHello. DispatchMessage
 * chains steps with BindThenMap, so each step runs only if the previous one succeeded, and earlier
 * results travel along in nested pair and triple values. BuildClientHello generates the random
 * values and ephemeral key shares, assembles the extensions and applies any target-specific
 * rewriting and padding. When a pre-shared key extension is present, AttachPskBinders computes
 * binders over the serialized hello and keeps the resulting key schedules for later states.
 */
using System;
using System.Linq;

using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents the client state which builds and sends the ClientHello message.
/// </summary>
internal class ClientKeyShareHandshake : HandshakeConnectionState
{
	private readonly BinderEntryService pskBinderService;
	private readonly KeyPairGenerator keyPairGenerator;
	private readonly RandomBase randomBytesGenerator;
	private readonly ClockSource pskTicketService;


	/// <summary>
	/// Initializes a new instance of the <see cref="ClientKeyShareHandshake"/> class.
	/// </summary>
	public ClientKeyShareHandshake(HandshakeContext3 context, MessageSerializer serializer, int recordSizeLimit, RandomBase randomBytesGenerator, KeyPairGenerator keyPairGenerator, ClockSource pskTicketService, BinderEntryService pskBinderService)
		: base(context, serializer, EndPointRole.Client, StateId.Start, recordSizeLimit, Optional<HashService>.None)
	{
		// All four dependencies are checked before any field is assigned, so a constructed state
		// always has every generator and service available.
		if (randomBytesGenerator is null) throw new ArgumentNullException(nameof(randomBytesGenerator));
		if (keyPairGenerator is null) throw new ArgumentNullException(nameof(keyPairGenerator));
		if (pskTicketService is null) throw new ArgumentNullException(nameof(pskTicketService));
		if (pskBinderService is null) throw new ArgumentNullException(nameof(pskBinderService));

		this.randomBytesGenerator = randomBytesGenerator;
		this.keyPairGenerator = keyPairGenerator;
		this.pskTicketService = pskTicketService;
		this.pskBinderService = pskBinderService;
	}


	public void ConfigureRecordLimits(int recordSizeLimit, int? maxFragmentLength)
	{
		HandshakeRandom = recordSizeLimit;
		MaxFragmentLength = maxFragmentLength;
	}


	/// <summary>
	/// Builds and sends the ClientHello message and moves to the next state.
	/// </summary>
	protected override Tls13Result<NextState> DispatchMessage(ClientStartHandshakeMessage message)
	{
		var started = HandleMessage(message);

		// Builds the ClientHello only if recording the start message succeeded, keeping both
		// results together for the later steps.
		var built = OutcomeExtensions.BindThenMap(
			started,
			_ => BuildClientHello(message),
			(handled, clientHello) => new PairValue<HandshakeMessage3, ClientHelloMessage2>(handled, clientHello));

		var sent = OutcomeExtensions.BindThenMap(
			built,
			pair => SerializeMessage(pair.Second),
			(pair, serialized) => new TripleValue<PairValue<HandshakeMessage3, ClientHelloMessage2>, HandshakeMessage3>(pair, serialized));

		// Records the ClientHelloMessage2 object itself (triple.First.Second), not its serialized
		// form, in the handshake state.
		var recorded = OutcomeExtensions.BindThenMap(
			sent,
			triple => HandleMessage(triple.First.Second),
			(triple, handled) => new NestedValue<TripleValue<PairValue<HandshakeMessage3, ClientHelloMessage2>, HandshakeMessage3>, HandshakeMessage3>(triple, handled));

		var withState = OutcomeExtensions.Map(
			recorded,
			nested => new ResultValue<NestedValue<TripleValue<PairValue<HandshakeMessage3, ClientHelloMessage2>, HandshakeMessage3>, HandshakeMessage3>, Certificate2>(nested, StateFactory.CreateNextState(this, StateId.WaitServerHello, Profile)));

		// result.First.First.Second is the serialized ClientHello from the send step, so that is
		// the message handed out for transmission with the WaitServerHello state.
		return OutcomeExtensions.Map(
			withState,
			result => new NextState(result.Second, (OneOrMany<HandshakeMessage3>)result.First.First.Second));
	}


	private Tls13Result<ClientHelloMessage2> BuildClientHello(ClientStartHandshakeMessage message)
	{
		ClientHelloMessage settings = message.HandshakeSettings;
		ConnectionOptions = settings;

		// Both the client random and the session id are 32 fresh random bytes.
		ByteSegment<byte> clientRandom = randomBytesGenerator.GetBytes(32);
		ByteSegment<byte> sessionId = randomBytesGenerator.GetBytes(32);
		OneOrMany<KeyShareEntry> keyShares = default;

		if (settings.KeyShareEnabled)
		{
			Logger.Write(LogLevel.Debug, "TLS", "Generating key shares.");

			// Every enabled group gets a key stored on the message, but keyShares holds only the
			// first one until the count is checked below.
			int generated = 0;
			for (int index = 0; index < settings.KeyShareGroups.Count; index++)
			{
				GroupSelection selection = settings.KeyShareGroups[index];
				if (!selection.IsEnabled)
					continue;

				generated++;
				EphemeralKey key = keyPairGenerator.GenerateKey(selection.Group);
				message.AddSessionTicket(key);

				if (keyShares.IsEmpty)
					keyShares = new OneOrMany<KeyShareEntry>(new KeyShareEntry(key.Group, key.PublicKey));
			}

			// With several keys, the list is rebuilt from all keys stored on the message. For
			// example, groups A (enabled), B (disabled) and C (enabled) give generated = 2, so
			// shares for A and C are sent.
			if (generated > 1)
				keyShares = (OneOrMany<KeyShareEntry>)message.SessionTickets.Select(ephemeral => new KeyShareEntry(ephemeral.Group, ephemeral.PublicKey)).ToArray();

			if (keyShares.IsEmpty)
				Logger.Write(LogLevel.Debug, "TLS", "No key shares generated.");
			else if (Logger.Level <= LogLevel.Debug)
				LogWriter.Write(Logger, LogLevel.Debug, "TLS", () => StringFormatter.Format("Key shares generated ({0}).", string.Join(", ", keyShares.Select(share => TlsHelpers.GetNamedGroupName(share.Group)).ToArray())));
		}

		ExtensionCollection extensions = ExtensionCollection.Rent();

		// The presence of PSK key exchange modes also controls whether session tickets can be
		// offered further down.
		bool pskModesPresent = settings.PskKeyExchangeModes.Any();
		if (pskModesPresent)
			extensions.Add2(new PskKeyExchangeModesExtension(settings.PskKeyExchangeModes, HandshakeType2.ClientHello));

		extensions.Add2(new SupportedVersionsExtension(GetSupportedVersions(settings), HandshakeType2.ClientHello));
		extensions.Add2(new SupportedGroups2(settings.SupportedGroups, HandshakeType2.ClientHello));
		extensions.Add2(new SignatureAlgorithmsExtension(ExtensionType.SignatureAlgorithms, settings.SignatureAlgorithms, HandshakeType2.ClientHello));
		extensions.Add2(new KeyShareExtension(keyShares, HandshakeType2.ClientHello));

		if (!settings.DisableServerNameIndication)
		{
			ServerName2 serverName = settings.ServerName;
			if (serverName.IsValid)
				extensions.Add2(new ServerNameListExtension((OneOrMany<ServerName2>)settings.ServerName, HandshakeType2.ClientHello));
		}

		if (settings.EarlyDataEnabled)
			extensions.Add2(new EarlyDataExtension((uint?)null, HandshakeType2.ClientHello));

		if (settings.EmptyExtensionEnabled)
			extensions.Add2(EmptyExtension.Instance);

		// A configured target writes its own extensions into the collection, and later reshapes
		// the finished hello.
		bool hasTarget = settings.Target.HasValue;
		ConnectionTarget target = null;
		if (hasTarget)
		{
			target = settings.Target.GetValue();
			ClientHelloExtensions2.WriteExtensions(target, extensions);
		}

		if (settings.StatusRequestEnabled)
			extensions.Add2(StatusRequestExtension.Empty);

		// Tickets are offered only when PSK modes exist and at least one ticket is valid. A single
		// invalid ticket, or an empty value, gives false.
		OneOrMany<SessionTicket> tickets = settings.SessionTickets;
		bool offerTickets;
		if (!pskModesPresent)
			offerTickets = false;
		else if (tickets.IsSingle && tickets.SingleItem.IsValid)
			offerTickets = true;
		else if (tickets.IsArray)
			offerTickets = tickets.AsView.Any(ticket => ticket.IsValid);
		else
			offerTickets = false;

		Optional<PreSharedKeyExtension> pskExtension = Optional<PreSharedKeyExtension>.None;

		// Padding is added with zero length and sized later, once the full hello is known. It is
		// added before the pre_shared_key extension, which TLS 1.3 requires to be last.
		if (settings.PaddingEnabled)
		{
			var padding = new PaddingExtension(0, HandshakeType2.ClientHello);
			extensions.Add2(padding);
		}

		if (offerTickets)
		{
			PreSharedKeyExtension psk = ClientHelloBuilder.BuildPskExtension(tickets);
			extensions.Add2(psk);
			pskExtension = (Optional<PreSharedKeyExtension>)psk;
		}

		// The legacy version field carries TLS 1.2, as TLS 1.3 specifies for ClientHello. An empty
		// compression-methods buffer is passed.
		var clientHello = new ClientHelloMessage2(ProtocolVersion3.Tls12, clientRandom, sessionId, message.AllowedCipherSuitesIds, (ByteSegment<byte>)ClientHelloMessage2.ZeroByteBuffer, extensions, pskExtension);
		ClientHelloMessage2 finalHello = hasTarget ? ClientHelloExtensions2.CreateClientHello(clientHello, target) : clientHello;

		// Padding length is applied to the final hello, after any target rewriting.
		if (settings.PaddingEnabled)
			finalHello.WithPadding(settings.PaddingLength);

		// Binders are attached only when the final hello still carries a pre-shared key extension.
		Tls13Result<ClientHelloMessage2> result = finalHello.HasPreSharedKeyExtension
			? AttachPskBinders(finalHello, settings, pskExtension, tickets)
			: (Tls13Result<ClientHelloMessage2>)finalHello;

		// The original hello is disposed whenever it is not the instance being returned, for
		// example after target wrapping, after binder attachment produces a new hello, or on
		// error.
		if (result.HasError || !ReferenceEquals(result.Value, clientHello))
			clientHello.Dispose();

		return result;
	}


	private Tls13Result<ClientHelloMessage2> AttachPskBinders(ClientHelloMessage2 clientHello, ClientHelloMessage settings, Optional<PreSharedKeyExtension> pskExtension, OneOrMany<SessionTicket> tickets)
	{
		// The hello is serialized before binders exist, and this truncated encoding is what the
		// binder computation works from.
		ByteSegment<byte> serialized = MessageSerializer.Serialize(clientHello);
		clientHello.TruncatedBinders = serialized;

		PreSharedKey2 offered = pskExtension.GetValue().OfferedPsks;
		OneOrMany<PskIdentity> identities = offered.Identities;

		Tls13Result<ClientHelloWithTickets> withTickets = ClientHelloBuilder.BuildClientHelloWithPsk(clientHello, settings, tickets, identities, pskTicketService, pskBinderService);
		if (!withTickets.HasValue)
			return (Tls13Result<ClientHelloMessage2>)withTickets.Error;

		ClientHelloWithTickets value = withTickets.Value;
		// Each offered ticket's early key schedule is kept in PendingExtensions so later states
		// can use the ticket the server selects.
		OneOrMany<PskTicketWithKeySchedule> earlySecrets = value.TicketsWithEarlySecrets;
		if (earlySecrets.IsSingle)
			PendingExtensions.Add(earlySecrets.SingleItem);
		else
			PendingExtensions.AddRange(earlySecrets.Items);

		return (Tls13Result<ClientHelloMessage2>)value.ClientHello;
	}


	private static OneOrMany<ProtocolVersion3> GetSupportedVersions(ClientHelloMessage settings) => settings.SupportedVersions;
}
