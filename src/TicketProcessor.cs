/*
 * Runs the server's post-handshake state: on entry it builds a configured number of session-ticket
 * messages and appends them to the next state's outgoing messages. On a received KeyUpdate it
 * replaces the application key schedule and, if the peer asked for an update, also sends its own
 * KeyUpdate. It can also start a KeyUpdate itself. Each step runs on the previous step's result
 * through OutcomeExtensions, and the key policy and ticket count are read once in the constructor
 * from ConnectionOptions.Target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.CryptoServices.KeySchedule;

/// <summary>
/// Server-side post-handshake state that issues session tickets and handles key updates.
/// </summary>
internal class ServerKeySchedule : HandshakeConnectionState
{
    /// <summary>
    /// Derives the replacement traffic key schedules used by all three key rotations below.
    /// </summary>
    private readonly IKeyScheduleService _keyScheduleService;
    /// <summary>
    /// Creates the cached session whose ticket goes into each SessionTicketMessage.
    /// </summary>
    private readonly CachedSession _serverPskSessionTicketService;
    private readonly KeyPolicy _keyPolicy;
    private readonly int _ticketCount;

    public ServerKeySchedule(
        HandshakeContext3 context,
        MessageSerializer serializer,
        HandshakeConnectionState previous,
        IKeyScheduleService keyScheduleService,
        CachedSession serverPskSessionTicketService)
        : base(context, serializer, previous, StateId.ServerPostHandshake)
    {
        if (keyScheduleService == null) throw new ArgumentNullException(nameof(keyScheduleService));
        if (serverPskSessionTicketService == null) throw new ArgumentNullException(nameof(serverPskSessionTicketService));

        _keyScheduleService = keyScheduleService;
        _serverPskSessionTicketService = serverPskSessionTicketService;
        // Both helpers read ConnectionOptions from the base state, so they run after the base
        // constructor; values are fixed for the lifetime of this state.
        _keyPolicy = GetKeyPolicy();
        _ticketCount = GetTicketCount();
    }

    protected override Tls13Result<NextState> DispatchMessage(EntryStatePseudoMessage message)
    {
        var prepared = OutcomeExtensions.BindThenMap(
            base.DispatchMessage(message),
            next => PrepareHandshake(),
            (next, ready) => (next, ready));
        var issued = OutcomeExtensions.BindThenMap(
            prepared,
            pair => IssueSessionTickets(),
            (pair, tickets) => (pair, tickets));
        return OutcomeExtensions.Map(issued, entry =>
        {
            // The next state and its messages come from the pseudo-message, and the tickets are
            // appended after them. For example, two existing messages and two tickets give four,
            // tickets last.
            NextState newState = message.NewState.GetValue();
            return new NextState(newState.Next, Enumerable.Concat<HandshakeState2>(newState.Messages, entry.tickets).ToArray());
        });
    }

    protected override Tls13Result<NextState> DispatchMessage(KeyUpdateMessage message)
    {
        var handled = OutcomeExtensions.BindThenMap(
            AcceptKeyUpdate(message),
            unit => HandleMessage(message),
            (unit, received) => (unit, received));
        return OutcomeExtensions.BindThenMap(
            handled,
            pair => RespondToKeyUpdate(message),
            (pair, response) =>
            {
                // The connection stays in this state; the message list is empty when no KeyUpdate
                // reply is needed.
                OneOrMany<HandshakeState2> messages;
                if (!response.HasValue)
                {
                    messages = OneOrManyFactory.Empty<HandshakeState2>();
                }
                else
                {
                    messages = response.GetValue();
                }
                return new NextState(this, messages);
            });
    }

    protected override Tls13Result<NextState> DispatchMessage(InitKeyUpdatePseudoMessage message)
    {
        var requested = OutcomeExtensions.BindThenMap(
            HandleMessage(message),
            handled => CreateKeyUpdateRequest(),
            (handled, update) => (handled, update));
        // RotateSendKeys returns the removed previous keys, so the outgoing request is paired with
        // those while ActiveKeySchedule already holds the new schedule.
        return OutcomeExtensions.BindThenMap(
            requested,
            pair => RotateSendKeys(),
            (pair, keys) => new NextState(this, new HandshakeState2(pair.update, keys.GetSelf(), false, FeatureFlags2.EnablePostHandshakeAuth)));
    }

    /// <summary>
    /// Issues one extra ticket on demand and assumes an active key schedule exists.
    /// </summary>
    protected override Tls13Result<NextState> DispatchMessage(SessionTicketPseudoMessage message)
        => new NextState(this, CreateTicketState(ActiveKeySchedule.GetValue()));

    private Tls13Result<KeyUpdateMessage> CreateKeyUpdateRequest()
    {
        var serialized = OutcomeExtensions.BindThenMap(
            OutcomeExtensions.CastValue<KeyUpdateMessage>(new KeyUpdateMessage(KeyUpdateRequest.UpdateRequested)),
            update => SerializeMessage(update),
            (update, record) => (update, record));
        return OutcomeExtensions.BindThenMap(
            serialized,
            pair => HandleMessage(pair.record),
            (pair, handled) => pair.update);
    }

    /// <summary>
    /// Removes the application schedule, installs a schedule derived from it and returns the
    /// removed keys without disposing them.
    /// </summary>
    private Tls13Result<TrafficKeyStateBase> RotateSendKeys()
    {
        Optional<TrafficKeyStateBase> removed = RemoveKeySchedule(KeyScheduleType.Application);
        TrafficKeyStateBase keys = removed.GetValue();
        ActiveKeySchedule = _keyScheduleService.UpdateClientTrafficKeys(keys);
        return keys;
    }

    /// <summary>
    /// For 0 tickets it returns an empty list and for 1 a single item. Otherwise Select is
    /// deferred, so tickets are created only when the sequence is enumerated, which happens at the
    /// ToArray in the entry handler. With a count of 3, CreateTicketState runs three times with the
    /// same traffic keys.
    /// </summary>
    private Tls13Result<IEnumerable<HandshakeState2>> IssueSessionTickets()
    {
        if (_ticketCount == 0)
        {
            return OutcomeExtensions.CastValue<IEnumerable<HandshakeState2>>(OneOrManyFactory.Empty<HandshakeState2>());
        }

        TrafficKeyStateBase traffic = ActiveKeySchedule.GetValue();
        if (_ticketCount == 1)
        {
            return OutcomeExtensions.CastValue<IEnumerable<HandshakeState2>>(OneOrManyFactory.Single(CreateTicketState(traffic)));
        }

        return OutcomeExtensions.CastValue<IEnumerable<HandshakeState2>>(Enumerable.Range(0, _ticketCount).Select(i => CreateTicketState(traffic)));
    }

    private HandshakeState2 CreateTicketState(TrafficKeyStateBase traffic)
    {
        // Each call creates a new cached session, so every ticket is distinct.
        var ticket = new SessionTicketMessage(_serverPskSessionTicketService.CreateSession(Context, traffic, _keyPolicy).Ticket);
        return new HandshakeState2(
            OutcomeExtensions.SelectMany<HandshakeMessage3, HandshakeMessage3>(SerializeMessage(ticket), HandleMessage).Value,
            traffic,
            false,
            FeatureFlags2.EnablePostHandshakeAuth);
    }

    /// <summary>
    /// Always succeeds; the message is not checked here.
    /// </summary>
    private static Tls13Result<Unit> AcceptKeyUpdate(KeyUpdateMessage message) => Unit.Default;

    private Tls13Result<Optional<HandshakeState2>> RespondToKeyUpdate(KeyUpdateMessage message)
    {
        // Any value other than UpdateRequested only rotates keys and sends nothing back.
        if (message.UpdateRequest != KeyUpdateRequest.UpdateRequested) return UpdateReceiveKeys();
        return OutcomeExtensions.Map(RotateKeysAndReply(), state => OptionalFactory.Some(state));
    }

    private Optional<HandshakeState2> UpdateReceiveKeys()
    {
        Optional<TrafficKeyStateBase> removed = RemoveKeySchedule(KeyScheduleType.Application);
        TrafficKeyStateBase keys = removed.GetValue();
        // The new schedule must be derived before the old keys are disposed on the next line.
        ActiveKeySchedule = _keyScheduleService.UpdateServerTrafficKeys(keys);
        keys.Dispose();
        return Optional<HandshakeState2>.None;
    }

    /// <summary>
    /// The reply carries UpdateNotRequested so the peer does not answer it with another update. It
    /// is paired with the removed keys, and unlike the other built states it is created with true
    /// as the third argument.
    /// </summary>
    private Tls13Result<HandshakeState2> RotateKeysAndReply()
    {
        var reply = OutcomeExtensions.Map(
            ReplaceApplicationKeys(),
            keys => (keys, update: new KeyUpdateMessage(KeyUpdateRequest.UpdateNotRequested)));
        var serialized = OutcomeExtensions.BindThenMap(
            reply,
            pair => SerializeMessage(pair.update),
            (pair, record) => (pair, record));
        return OutcomeExtensions.BindThenMap(
            serialized,
            entry => HandleMessage(entry.record),
            (entry, handled) => new HandshakeState2(entry.pair.update, entry.pair.keys.GetSelf(), true, FeatureFlags2.EnablePostHandshakeAuth));
    }

    private Tls13Result<TrafficKeyStateBase> ReplaceApplicationKeys()
    {
        Optional<TrafficKeyStateBase> removed = RemoveKeySchedule(KeyScheduleType.Application);
        // Unlike the other two rotations, the new schedule is derived by transforming
        // ActiveKeySchedule, not the removed keys, which are returned for the reply.
        ActiveKeySchedule = MaybeExtensions.Transform(ActiveKeySchedule, keys => _keyScheduleService.UpdateTrafficKeys(keys));
        return removed.GetValue();
    }

    private KeyPolicy GetKeyPolicy()
    {
        Optional<ConnectionTarget> target = ConnectionOptions.Target;
        // NoEarlyData applies only when a target exists and has the NoEarlyData bit set; otherwise
        // Default2 is used.
        if (!target.IsEmpty && (target.GetValue().Flags & ResponseFlags.NoEarlyData) != 0)
        {
            return KeyPolicy.NoEarlyData;
        }

        return KeyPolicy.Default2;
    }

    private int GetTicketCount()
    {
        Optional<ConnectionTarget> target = ConnectionOptions.Target;
        // With no target the server issues two tickets.
        if (!target.HasValue)
        {
            return 2;
        }

        ConnectionTarget value = target.GetValue();
        // A negative count is clamped to 0, which disables tickets; any other value, for example
        // 5, is used as is.
        if (value.TicketCount < 0)
        {
            return 0;
        }

        return value.TicketCount;
    }
}

/// <summary>
/// Client-side post-handshake state.
/// </summary>
internal class ClientKeyScheduleStub : HandshakeConnectionState
{
    /// <summary>
    /// Only passes its arguments to the base state with StateId.ClientPostHandshake and adds no
    /// message handling of its own.
    /// </summary>
    public ClientKeyScheduleStub(
        HandshakeContext3 context,
        HandshakeConnectionState previous,
        MessageSerializer serializer)
        : base(context, serializer, previous, StateId.ClientPostHandshake)
    {
    }
}
