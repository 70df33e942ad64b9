/*
 * Handles the client's Finished message in a TLS handshake state machine, then moves to the
 * CONNECTED state. DispatchMessage chains the steps in order: switch the active key schedule to
 * the application-secrets encryptor, verify the client's verify data against the handshake client
 * secret and the transcript hash, handle the message, re-derive the application secrets from the
 * transcript, and copy back any certificate chain from a resumed session ticket. The state reads
 * and replaces the ActiveKeySchedule, Transcript and RemoteSecret values that it shares with the
 * base state.
 */
using System;
using Rebex.Net.Tls13.CryptoServices.KeySchedule;

/// <summary>
/// State of the state machine that waits for the Finished message of the client and verifies it
/// </summary>
internal class ClientWaitForFinishedState : HandshakeConnectionState
{
    public const string BadFinishedMessage = "Bad client FinishedMessage.VerifyData.";

    /// <summary>
    /// checkClientFinished uses this to compare the client's verify data with the value computed
    /// from the handshake client secret and the transcript hash.
    /// </summary>
    private readonly HeartbeatSender _serverVerifyFinishedDataService;
    private readonly IKeyScheduleService _keyScheduleService;
    private readonly TlsConnectionInfo _tlsConnectionInfo;

    public ClientWaitForFinishedState(
        HandshakeContext3 context,
        MessageSerializer serializer,
        HandshakeConnectionState nextState,
        HeartbeatSender serverVerifyFinishedDataService,
        IKeyScheduleService keyScheduleService,
        TlsConnectionInfo tlsConnectionInfo)
        : base(context, serializer, nextState, StateId.CLIENT_WAIT_FOR_FINISHED)
    {
        _serverVerifyFinishedDataService = serverVerifyFinishedDataService ?? throw new ArgumentNullException(nameof(serverVerifyFinishedDataService));
        _keyScheduleService = keyScheduleService ?? throw new ArgumentNullException(nameof(keyScheduleService));
        _tlsConnectionInfo = tlsConnectionInfo ?? throw new ArgumentNullException(nameof(tlsConnectionInfo));
    }

    /// <inheritdoc />
    protected override Tls13Result<NextState> DispatchMessage(FinishedMessage2 message)
    {
        // The verify step runs only after the active schedule has been replaced. It reads the
        // handshake schedule by its type, not through ActiveKeySchedule.
        return DeriveMasterSecret()
            .BindThenMap(masterKeys => checkClientFinished(message), (masterKeys, check) => new { masterKeys, check })
            .BindThenMap(verified => HandleMessage(message), (verified, handled) => new { verified, handled })
            .BindThenMap(processed => UpdateKeySchedule(), (processed, keys) => new { processed, keys })
            .BindThenMap(updated => RestoreResumedCertificates(), (updated, restored) => new { updated, restored })
            .Map(done => new { done, next = StateFactory.CreateNextState(this, StateId.CONNECTED, Profile) })
            .Map(result => new NextState(result.next));
    }

    private Tls13Result<Unit> RestoreResumedCertificates()
    {
        // A certificate chain is recovered only when the negotiated parameters carry a PSK
        // session ticket; otherwise the result is StorePair.Empty and nothing is changed.
        StorePair stored = GetMessage<ServerNegotiatedParams>(HandshakeType2.NegotiatedParams)
            .Where(parameters => parameters.HasPskSessionTicket)
            .Bind(parameters => parameters.PskSessionTickets)
            .Bind(binding => binding.SessionTicket.SecurityParameters.First)
            .Map(chain => new StorePair(chain.Clone(), Optional<CertificateChain>.None))
            .ValueOr(StorePair.Empty);

        Optional<CertificateChain> resumedChain = stored.First;
        if (resumedChain.HasValue)
        {
            CertificateChain certificates = resumedChain.GetValue();
            RemoteSecret = certificates.Clone();
            // Each target gets its own Clone of the chain, so RemoteSecret and ResumptionKey never
            // share an instance. The Second item of the existing ResumptionKey is kept, and
            // Flatten gives None when ResumptionKey has no value.
            _tlsConnectionInfo.ResumptionKey = new StorePair(
                certificates.Clone(),
                _tlsConnectionInfo.ResumptionKey.Map(store => store.Second).Flatten());
        }

        return Unit.Value;
    }

    private Tls13Result<TrafficKeyStateBase> DeriveMasterSecret()
    {
        // GetValue requires that an active key schedule already exists when this state receives
        // Finished.
        TrafficKeyStateBase current = ActiveKeySchedule.GetValue();
        TrafficKeyStateBase derived = _keyScheduleService.GetApplicationSecretsEncryptor(current);
        ActiveKeySchedule = derived;
        return derived;
    }

    private Tls13Result<Unit> checkClientFinished(FinishedMessage2 finished)
    {
        ByteSegment<byte> clientVerifyData = finished.VerifyData;

        // The hash is taken from the transcript as it stands when the check runs, before
        // HandleMessage is called for this message.
        HashService transcript = Transcript.GetValue();
        TranscriptHash transcriptHash = transcript.Hash;

        TrafficKeyStateBase handshakeKeys = GetKeySchedule(KeyScheduleType.Handshake).GetValue();

        if (!_serverVerifyFinishedDataService.VerifyClientData(handshakeKeys.KeyScheduleSecrets.ClientSecret, transcriptHash, clientVerifyData, transcript.HashingAlgorithmId))
            return Tls13Error.DecryptError("ClientWaitForFinishedState/checkClientFinished - " + BadFinishedMessage);

        return Unit.Value;
    }

    private Tls13Result<TrafficKeyStateBase> UpdateKeySchedule()
    {
        // The schedule is re-derived only when both ActiveKeySchedule and Transcript hold values.
        // GetTranscript ignores its argument and supplies the shared Transcript.
        ActiveKeySchedule = MaybeExtensions.Bind<TrafficKeyStateBase, HashService, TrafficKeyStateBase>(ActiveKeySchedule, GetTranscript, ApplyTranscript);
        return ActiveKeySchedule.GetValue();
    }

    private Optional<HashService> GetTranscript(TrafficKeyStateBase keySchedule) => Transcript;

    private TrafficKeyStateBase ApplyTranscript(TrafficKeyStateBase keySchedule, HashService transcript) => _keyScheduleService.DeriveApplicationSecrets(keySchedule, transcript);
}
