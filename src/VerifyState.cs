using System;
using System.Collections.Generic;

/// <summary>
/// Client state that waits for the server's Finished (RFC 8446, A.1 WAIT_FINISHED). It verifies
/// the Finished, derives the application traffic keys, answers a CertificateRequest with the
/// client's Certificate and CertificateVerify, and sends the client's Finished under the
/// handshake keys.
/// </summary>
internal class VerifyState : HandshakeConnectionState
{
	public const string BadFinishedMessage = "Bad server FinishedMessage.VerifyData.";

	private readonly IKeyScheduleService _keyScheduleService;
	private readonly FinishedVerifierBase _clientVerifyFinishedDataService;
	private readonly CertificateSigner2 _certificateService;
	private readonly TlsConnectionInfo _tlsConnectionInfo;

	public VerifyState(
		HandshakeContext3 context,
		HandshakeConnectionState previousState,
		MessageSerializer serializer,
		IKeyScheduleService keyScheduleService,
		FinishedVerifierBase clientVerifyFinishedDataService,
		CertificateSigner2 certificateService,
		TlsConnectionInfo tlsConnectionInfo)
		: base(context, serializer, previousState, StateId.ClientWaitForFinished)
	{
		_keyScheduleService = keyScheduleService ?? throw new ArgumentNullException(nameof(keyScheduleService));
		_clientVerifyFinishedDataService = clientVerifyFinishedDataService ?? throw new ArgumentNullException(nameof(clientVerifyFinishedDataService));
		_certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
		_tlsConnectionInfo = tlsConnectionInfo ?? throw new ArgumentNullException(nameof(tlsConnectionInfo));
	}

	protected override Tls13Result<NextState> DispatchMessage(FinishedMessage2 message)
	{
		// The server's Finished covers the transcript before it, so it is checked before it is
		// added to the transcript.
		Tls13Result<Unit> verified = CheckServerFinished(message);
		if (verified.HasError)
			return verified.Error;

		Tls13Result<HandshakeMessage3> handled = HandleMessage(message);
		if (handled.HasError)
			return handled.Error;

		HashService transcript = Transcript.GetValue();

		// Both directions of the handshake keys are live from here on, so the client's own
		// flight can be sent encrypted.
		TrafficKeyStateBase handshakeKeys = _keyScheduleService.ToHandshakeSecrets(ActiveKeySchedule.GetValue());
		ActiveKeySchedule = handshakeKeys;

		// The application traffic secrets are derived over the transcript up to the server's
		// Finished (RFC 8446, 7.1).
		TrafficKeyStateBase applicationKeys = _keyScheduleService.DeriveApplicationKeySchedule(handshakeKeys, transcript);

		ByteSegment<SignatureScheme3> signatureAlgorithms = GetMessage<ClientStartHandshakeMessage>(HandshakeType2.ClientStartHandshake).GetValue().HandshakeSettings.SignatureAlgorithms;
		var messages = new List<HandshakeState2>();

		// Without a CertificateRequest from the server nothing is sent here.
		Tls13Result<Optional<CertificateChain>> certificate = CertificateAuthMessages.ProcessClientCertificateRequest(
			GetMessage<CertificateRequestMessage2>(HandshakeType2.CertificateRequest), ByteSegment<CertificateChain>.Empty, handshakeKeys, false, messages,
			_certificateService, transcript, this, signatureAlgorithms, signatureAlgorithms, Logger);
		if (certificate.HasError)
			return certificate.Error;

		Tls13Result<List<HandshakeState2>> finished = CertificateAuthMessages.CreateFinished(
			messages, false, new Func<Secret, TranscriptHash, Rebex.Security.Cryptography.HashingAlgorithmId, ByteSegment<byte>>(_clientVerifyFinishedDataService.CalculateClientVerifyData),
			handshakeKeys, false, transcript, this);
		if (finished.HasError)
			return finished.Error;

		StoreLocalCertificate(certificate.Value);

		// The resumption master secret covers the transcript up to the client's Finished.
		ActiveKeySchedule = _keyScheduleService.DeriveApplicationSecrets(applicationKeys, transcript);

		Certificate2 next = StateFactory.CreateNextState(this, StateId.ClientConnected, Profile);
		return new NextState(next, (OneOrMany<HandshakeState2>)messages.ToArray());
	}

	private Tls13Result<Unit> CheckServerFinished(FinishedMessage2 finished)
	{
		HashService transcript = Transcript.GetValue();
		TrafficKeyStateBase handshakeKeys = ActiveKeySchedule.GetValue();

		if (!_clientVerifyFinishedDataService.VerifyServerData(handshakeKeys.KeyScheduleSecrets.ServerSecret, transcript.Hash, finished.VerifyData, transcript.HashingAlgorithmId))
			return Tls13Error.DecryptError("VerifyState/checkServerFinished - " + BadFinishedMessage);

		return Unit.Value;
	}

	/// <summary>
	/// Records a copy of the chain this side sent. The connection's certificate pair holds the
	/// client's chain first and the server's second, so the client's own chain is the first half
	/// (and RemoteSecret), as on a post-handshake request (see CertificateState).
	/// </summary>
	private void StoreLocalCertificate(Optional<CertificateChain> certificate)
	{
		if (certificate.IsNone)
			return;

		RemoteSecret = certificate.GetValue().Clone();
		Optional<CertificateChain> previous = MaybeExtensions.Flatten(MaybeExtensions.Map(_tlsConnectionInfo.ResumptionKey, pair => pair.Second));
		_tlsConnectionInfo.ResumptionKey = new StorePair(RemoteSecret.GetValue().Clone(), previous);
	}
}
