/*
 * Handles the messages that arrive or are started once a TLS 1.3 connection is established:
 * session tickets, certificate requests, and key updates received from the peer or started
 * locally. Each DispatchMessage chains its steps with OutcomeExtensions.BindThenMap, so the first
 * failing Tls13Result skips every later step and becomes the result. Each successful path returns
 * a NextState built from this object, plus any outgoing handshake states. State shared across
 * calls is ActiveKeySchedule and Transcript from the base class, and the injected connection info,
 * which receives the session ticket and the remote certificate chain.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.CryptoServices.KeySchedule;
using Rebex.Security.Cryptography;
#nullable enable

internal class CertificateState : HandshakeConnectionState
{
    /// <summary>
    /// Error text appended to the UnexpectedMessage error that CheckPostHandshakeAuthAllowed
    /// returns when IsEnabled is false.
    /// </summary>
    private const string PostHandshakeAuthNotAllowed = "Post-Handshake Authentication is not allowed. ClientHello does not contain post_handshake_auth extension.";

    private readonly CertificateSigner2 _certificateService;

    private readonly FinishedVerifierBase _clientVerifyFinishedDataService;

    private readonly IKeyScheduleService _keyScheduleService;

    private readonly ClockSource _pskSessionTicketService;

    private readonly TlsConnectionInfo _tlsConnectionInfo;

    /// <summary>
    /// Each injected service is rejected with ArgumentNullException when null; context, serializer
    /// and previousState go to the base unchecked, together with StateId.ClientConnected.
    /// </summary>
    public CertificateState(HandshakeContext3 context, HandshakeConnectionState previousState, MessageSerializer serializer, IKeyScheduleService keyScheduleService, CertificateSigner2 certificateService, FinishedVerifierBase clientVerifyFinishedDataService, ClockSource pskSessionTicketService, TlsConnectionInfo tlsConnectionInfo) : base(context, serializer, previousState, StateId.ClientConnected)
    {
        if (keyScheduleService == null)
            throw new ArgumentNullException("keyScheduleService");
        if (certificateService == null)
            throw new ArgumentNullException("certificateService");
        if (clientVerifyFinishedDataService == null)
            throw new ArgumentNullException("clientVerifyFinishedDataService");
        if (pskSessionTicketService == null)
            throw new ArgumentNullException("pskSessionTicketService");
        if (tlsConnectionInfo == null)
            throw new ArgumentNullException("tlsConnectionInfo");
        _keyScheduleService = keyScheduleService;
        _certificateService = certificateService;
        _clientVerifyFinishedDataService = clientVerifyFinishedDataService;
        _pskSessionTicketService = pskSessionTicketService;
        _tlsConnectionInfo = tlsConnectionInfo;
    }

    /// <summary>
    /// HandleMessage runs before the ticket is stored, so a failure there leaves the connection
    /// info untouched; the stored ticket is not used further, and the NextState carries no outgoing
    /// messages.
    /// </summary>
    protected override Tls13Result<NextState> DispatchMessage(SessionTicketMessage message) => OutcomeExtensions.BindThenMap<HandshakeMessage3, SessionTicket, NextState>(this.HandleMessage(message), (Callback<HandshakeMessage3, Tls13Result<SessionTicket>>)(handled => this.StoreSessionTicket(message)), (Func<HandshakeMessage3, SessionTicket, NextState>)((handled, ticket) => new NextState((Certificate2)this)));

    protected override Tls13Result<NextState> DispatchMessage(CertificateRequestMessage2 message)
    {
        // Every signing and Finished step below uses this transcript clone, which is disposed when
        // the block exits, on both success and error paths.
        using (HashService transcript = Transcript.GetValue().Clone())
        {
            // The checks run in order: post-handshake auth enabled, non-empty request context,
            // signature algorithms extension; only then is the message handled.
            Tls13Result<Unit> allowed = CheckPostHandshakeAuthAllowed();
            Tls13Result<Unit> contextChecked = OutcomeExtensions.BindThenMap(allowed, previous => CertificateAuthMessages.CheckIsNonEmptyCertificateRequestContext(message), (previous, result) => result);
            Tls13Result<Unit> algorithmsChecked = OutcomeExtensions.BindThenMap(contextChecked, previous => CertificateAuthMessages.CheckSignatureAlgorithmsExtension(message), (previous, result) => result);
            Tls13Result<HandshakeMessage3> handled = OutcomeExtensions.BindThenMap(algorithmsChecked, previous => HandleMessage(message), (previous, result) => result);
            // The empty list collects the outgoing handshake states for this response, and it is
            // paired with the key schedule that is currently active.
            Tls13Result<(List<HandshakeState2> States, TrafficKeyStateBase KeySchedule)> prepared = OutcomeExtensions.Map(handled, previous => (new List<HandshakeState2>(), ActiveKeySchedule.GetValue()));
            // Produces an optional certificate chain from the request, using the signer, the
            // cloned transcript and TlsCertificateVerify.RsaAlgorithms for both algorithm
            // arguments.
            Tls13Result<(List<HandshakeState2> States, TrafficKeyStateBase KeySchedule, Optional<CertificateChain> CertificateChain)> processed = OutcomeExtensions.BindThenMap(
                prepared,
                state => CertificateAuthMessages.ProcessClientCertificateRequest((Optional<CertificateRequestMessage2>)message, ByteSegment<CertificateChain>.Empty, state.KeySchedule, FeatureFlags2.EnableHelloRetry, state.States, _certificateService, transcript, this, (ByteSegment<SignatureScheme3>)TlsCertificateVerify.RsaAlgorithms, (ByteSegment<SignatureScheme3>)TlsCertificateVerify.RsaAlgorithms, Logger),
                (state, certificateChain) => (state.States, state.KeySchedule, certificateChain));
            // The result of CreateFinished is dropped and the tuple passes on unchanged, so the
            // outgoing states reach NextState only through the list object it was given.
            Tls13Result<(List<HandshakeState2> States, TrafficKeyStateBase KeySchedule, Optional<CertificateChain> CertificateChain)> finished = OutcomeExtensions.BindThenMap(
                processed,
                state => CertificateAuthMessages.CreateFinished(state.States, FeatureFlags2.EnableHelloRetry, new Func<Secret, TranscriptHash, HashingAlgorithmId, ByteSegment<byte>>(_clientVerifyFinishedDataService.CalculateClientVerifyData), state.KeySchedule, false, transcript, this),
                (state, finishedStates) => state);
            // The chain from processing is stored before the NextState is built, so a failure to
            // store it means nothing is sent.
            return OutcomeExtensions.BindThenMap(
                finished,
                state => StoreRemoteCertificate(state.CertificateChain),
                (state, stored) => new NextState((Certificate2)this, (OneOrMany<HandshakeState2>)state.States.ToArray()));
        }
    }

    /// <summary>
    /// ValidateKeyUpdate always succeeds, so in practice HandleMessage and then ProcessKeyUpdate
    /// decide the result; a reply becomes one outgoing state, and no reply gives an empty set.
    /// </summary>
    protected override Tls13Result<NextState> DispatchMessage(KeyUpdateMessage message)
    {
        Tls13Result<HandshakeMessage3> handled = OutcomeExtensions.BindThenMap(ValidateKeyUpdate(message), validated => HandleMessage(message), (validated, result) => result);
        return OutcomeExtensions.BindThenMap(
            handled,
            previous => ProcessKeyUpdate(message),
            (previous, response) => new NextState((Certificate2)this, response.HasValue ? (OneOrMany<HandshakeState2>)response.GetValue() : OneOrManyFactory.Empty<HandshakeState2>()));
    }

    /// <summary>
    /// A locally started update first records an UpdateRequested KeyUpdate, then updates the client
    /// keys; the outgoing state pairs that message with the schedule removed before the update.
    /// </summary>
    protected override Tls13Result<NextState> DispatchMessage(InitKeyUpdatePseudoMessage message)
    {
        Tls13Result<KeyUpdateMessage> keyUpdate = OutcomeExtensions.BindThenMap(HandleMessage(message), handled => SendKeyUpdate(), (handled, sent) => sent);
        return OutcomeExtensions.BindThenMap(
            keyUpdate,
            sent => ApplyLocalKeyUpdate(),
            (sent, keySchedule) => new NextState((Certificate2)this, (OneOrMany<HandshakeState2>)new HandshakeState2(sent, (Optional<TrafficKeyStateBase>)keySchedule.GetSelf(), false, FeatureFlags2.EnableHelloRetry)));
    }

    /// <summary>
    /// Builds an UpdateRequested KeyUpdate, serializes it and passes the serialized form through
    /// HandleMessage, then returns the unserialized message for the outgoing state.
    /// </summary>
    private Tls13Result<KeyUpdateMessage> SendKeyUpdate()
    {
        Tls13Result<KeyUpdateMessage> keyUpdate = OutcomeExtensions.CastValue<KeyUpdateMessage>(new KeyUpdateMessage(KeyUpdateRequest.UpdateRequested));
        Tls13Result<(KeyUpdateMessage KeyUpdate, HandshakeMessage3 Serialized)> serialized = OutcomeExtensions.BindThenMap(keyUpdate, message => SerializeMessage(message), (message, bytes) => (message, bytes));
        return OutcomeExtensions.BindThenMap(serialized, pair => HandleMessage(pair.Serialized), (pair, handled) => pair.KeyUpdate);
    }

    /// <summary>
    /// Removes the application schedule, sets ActiveKeySchedule to the client-updated keys, and
    /// returns the removed schedule rather than the new one.
    /// </summary>
    private Tls13Result<TrafficKeyStateBase> ApplyLocalKeyUpdate()
    {
        TrafficKeyStateBase keySchedule = RemoveKeySchedule(KeyScheduleType.Application).GetValue();
        ActiveKeySchedule = (Optional<TrafficKeyStateBase>)_keyScheduleService.UpdateClientTrafficKeys(keySchedule);
        return (Tls13Result<TrafficKeyStateBase>)keySchedule;
    }

    /// <summary>
    /// The ticket is built from the message data, the current ActiveKeySchedule and Context, and it
    /// replaces any ticket held earlier in the connection info.
    /// </summary>
    private Tls13Result<SessionTicket> StoreSessionTicket(SessionTicketMessage message)
    {
        SessionTicket ticket = _pskSessionTicketService.CreateSessionTicket(message.ToTicketData(), ActiveKeySchedule.GetValue(), Context);
        _tlsConnectionInfo.Context = ticket;
        return (Tls13Result<SessionTicket>)ticket;
    }

    private Tls13Result<Unit> CheckPostHandshakeAuthAllowed()
    {
        if (!IsEnabled)
            return (Tls13Result<Unit>)Tls13Error.UnexpectedMessage("ClientConnectedState/checkPostHandshakeAuthAllowed - " + PostHandshakeAuthNotAllowed);
        return (Tls13Result<Unit>)Unit.Default;
    }

    /// <summary>
    /// A peer KeyUpdate with any value other than UpdateRequested only refreshes the server keys
    /// and yields None; UpdateRequested produces a reply wrapped in Some.
    /// </summary>
    private Tls13Result<Optional<HandshakeState2>> ProcessKeyUpdate(KeyUpdateMessage message)
    {
        if (message.UpdateRequest != KeyUpdateRequest.UpdateRequested)
            return (Tls13Result<Optional<HandshakeState2>>)ApplyRemoteKeyUpdate();
        return OutcomeExtensions.Map(CreateKeyUpdateResponse(), new Callback<HandshakeState2, Optional<HandshakeState2>>(OptionalFactory.Some<HandshakeState2>));
    }

    /// <summary>
    /// Swaps the removed application schedule for server-updated keys; None tells the caller there
    /// is nothing to send.
    /// </summary>
    private Optional<HandshakeState2> ApplyRemoteKeyUpdate()
    {
        TrafficKeyStateBase keySchedule = RemoveKeySchedule(KeyScheduleType.Application).GetValue();
        ActiveKeySchedule = (Optional<TrafficKeyStateBase>)_keyScheduleService.UpdateServerTrafficKeys(keySchedule);
        return Optional<HandshakeState2>.None;
    }

    /// <summary>
    /// The reply uses UpdateNotRequested so the peer does not answer it with another update; the
    /// keys are rotated before the reply is serialized and handled.
    /// </summary>
    private Tls13Result<HandshakeState2> CreateKeyUpdateResponse()
    {
        Tls13Result<TrafficKeyStateBase> keySchedule = RotateApplicationKeys();
        Tls13Result<(TrafficKeyStateBase KeySchedule, KeyUpdateMessage KeyUpdate)> response = OutcomeExtensions.Map(keySchedule, current => (current, new KeyUpdateMessage(KeyUpdateRequest.UpdateNotRequested)));
        Tls13Result<((TrafficKeyStateBase KeySchedule, KeyUpdateMessage KeyUpdate) Response, HandshakeMessage3 Serialized)> serialized = OutcomeExtensions.BindThenMap(response, pair => SerializeMessage(pair.KeyUpdate), (pair, bytes) => (pair, bytes));
        return OutcomeExtensions.BindThenMap(
            serialized,
            sent => HandleMessage(sent.Serialized),
            (sent, handled) => new HandshakeState2(sent.Response.KeyUpdate, (Optional<TrafficKeyStateBase>)sent.Response.KeySchedule.GetSelf(), true, true));
    }

    /// <summary>
    /// Removes the application schedule, then maps whatever ActiveKeySchedule holds through
    /// UpdateTrafficKeys; the removed schedule is returned for the outgoing state.
    /// </summary>
    private Tls13Result<TrafficKeyStateBase> RotateApplicationKeys()
    {
        Optional<TrafficKeyStateBase> keySchedule = RemoveKeySchedule(KeyScheduleType.Application);
        ActiveKeySchedule = MaybeExtensions.Map<TrafficKeyStateBase, TrafficKeyStateBase>(ActiveKeySchedule, current => _keyScheduleService.UpdateTrafficKeys(current));
        return (Tls13Result<TrafficKeyStateBase>)keySchedule.GetValue();
    }

    /// <summary>
    /// Accepts every KeyUpdate without inspecting it.
    /// </summary>
    private static Tls13Result<Unit> ValidateKeyUpdate(KeyUpdateMessage message) => (Tls13Result<Unit>)Unit.Default;

    /// <summary>
    /// An empty chain changes nothing. Otherwise RemoteSecret gets a clone of the chain, and
    /// ResumptionKey becomes a pair of another clone and the chain from the earlier pair's Second.
    /// For example, an earlier pair (A, B) becomes (clone of the new chain, B); with no earlier
    /// pair the second element is None.
    /// </summary>
    private Tls13Result<Unit> StoreRemoteCertificate(Optional<CertificateChain> certificateChain)
    {
        if (certificateChain.IsEmpty)
            return (Tls13Result<Unit>)Unit.Default;
        CertificateChain chain = certificateChain.GetValue();
        RemoteSecret = (Optional<CertificateChain>)chain.Clone();
        Optional<CertificateChain> copy = MaybeExtensions.Map<CertificateChain, CertificateChain>(RemoteSecret, current => current.Clone());
        Optional<CertificateChain> previous = MaybeExtensions.Flatten<CertificateChain>(MaybeExtensions.Map<StorePair, Optional<CertificateChain>>(_tlsConnectionInfo.ResumptionKey, pair => pair.Second));
        _tlsConnectionInfo.ResumptionKey = (Optional<StorePair>)new StorePair(copy, previous);
        return (Tls13Result<Unit>)Unit.Default;
    }
}
