/// <summary>
/// Each method returns a Tls13Result, so callers get an IllegalParameter or HandshakeFailure error
/// instead of an exception.
/// </summary>
internal static class CertificateAuthMessages
{
    #region Fields (4)

    public const string ContextMustBeEmptyMessage = "Certificate request context should have zero length.";
    public const string ContextCannotBeEmptyMessage = "Certificate request context cannot be empty.";
    private const string SignatureAlgorithmsRequiredMessage = "Required one SignatureAlgorithms extension.";
    private const string NoCertificateSelectedMessage = "No certificate can be selected.";

    #endregion Fields

    #region Methods (4)

    // Public Methods (4) 

    /// <summary>
    /// CheckSignatureAlgorithmsExtension section.
    /// </summary>
    /// <param name="message">Certificate request message.</param>
    /// <returns>Empty result or error message.</returns>
    public static Tls13Result<Unit> CheckSignatureAlgorithmsExtension(CertificateRequestMessage2 message)
    {
        Optional<HandshakeExtension> signatureAlgorithmsExtension = message.Find(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms);

        // A missing SignatureAlgorithms extension causes an IllegalParameter error.
        if (signatureAlgorithmsExtension.IsNone)
        {
            return Tls13Error.IllegalParameter("AuthMessagesCommonLogic/checkSignatureAlgorithmsExtension - " + SignatureAlgorithmsRequiredMessage);
        }

        return Unit.Value;
    }

    /// <summary>
    /// CheckIsEmptyCertificateRequestContext section.
    /// </summary>
    /// <param name="message">Certificate request message.</param>
    /// <returns>Empty result or error message.</returns>
    public static Tls13Result<Unit> CheckIsEmptyCertificateRequestContext(CertificateRequestMessage2 message)
    {
        // Any non-zero context length is rejected.
        if (message.RequestContext.Length > 0)
        {
            return Tls13Error.IllegalParameter("AuthMessagesCommonLogic/CheckIsEmptyCertificateRequestContext - " + ContextMustBeEmptyMessage);
        }

        return Unit.Value;
    }

    /// <summary>
    /// CheckIsNonEmptyCertificateRequestContext section.
    /// </summary>
    /// <param name="message">Certificate request message.</param>
    /// <returns>Empty result or error message.</returns>
    public static Tls13Result<Unit> CheckIsNonEmptyCertificateRequestContext(CertificateRequestMessage2 message)
    {
        // A zero-length context is rejected.
        if (message.RequestContext.Length == 0)
        {
            return Tls13Error.IllegalParameter("AuthMessagesCommonLogic/CheckIsNonEmptyCertificateRequestContext - " + ContextCannotBeEmptyMessage);
        }

        return Unit.Value;
    }

    /// <summary>
    /// Selects a certificate for the certificate request and sends Certificate and CertificateVerify messages.
    /// </summary>
    /// <param name="certificateRequest">Certificate request message, if any.</param>
    /// <param name="knownCertificates">List of all known certificates.</param>
    /// <param name="keySchedule">Key schedule result instance.</param>
    /// <param name="messageKeyPairOwnMessage">If it is true, KeyPair is own messages. Otherwise it is peer messages.</param>
    /// <param name="messages">List of handshake messages.</param>
    /// <param name="certificateSigner">Certificate selector and signer service.</param>
    /// <param name="hashService">Hash service instance.</param>
    /// <param name="state">State of TLS handshake.</param>
    /// <param name="keyExchangeAuthenticationSignatureAlgorithms">Signature schemes supported by peer for key exchange authentication.</param>
    /// <param name="remoteSignatureAlgorithms">Signature schemes supported by peer for use in digital signatures.</param>
    /// <param name="log">Log context.</param>
    /// <returns>Selected certificate or error message.</returns>
    public static Tls13Result<Optional<CertificateChain>> ProcessClientCertificateRequest(Optional<CertificateRequestMessage2> certificateRequest, ByteSegment<CertificateChain> knownCertificates, TrafficKeyStateBase keySchedule, bool messageKeyPairOwnMessage, System.Collections.Generic.List<HandshakeState2> messages, CertificateSigner2 certificateSigner, HashService hashService, HandshakeConnectionState state, ByteSegment<SignatureScheme3> keyExchangeAuthenticationSignatureAlgorithms, ByteSegment<SignatureScheme3> remoteSignatureAlgorithms, IScopedLogger log)
    {
        EndPointRole role = state.EndPointRole;

        // For a client, an absent CertificateRequest means the peer asked for no client
        // authentication, so nothing is sent and no error is raised.
        if (role == EndPointRole.Client)
        {
            if (certificateRequest.IsNone)
            {
                return OptionalFactory.None<CertificateChain>();
            }

            log.Write(Rebex.LogLevel.Debug, "TLS", "Client certificate authentication was requested.");
        }

        Optional<CertificateChain> chosenCertificateFormat = SelectClientCertificate(certificateSigner, knownCertificates, certificateRequest, role, keyExchangeAuthenticationSignatureAlgorithms, remoteSignatureAlgorithms);

        if (role == EndPointRole.Client)
        {
            if (!chosenCertificateFormat.HasValue)
            {
                log.Write(Rebex.LogLevel.Debug, "TLS", "No suitable client certificate is available.");
            }
            else
            {
                // A chain may have no leaf certificate, and that case is logged the same way as
                // having no chain at all.
                var chosenCertSelectorResultData = chosenCertificateFormat.GetValue().LeafCertificate;

                if (chosenCertSelectorResultData != null)
                {
                    LogWriter.WriteFormat(log, Rebex.LogLevel.Debug, "TLS", "Suitable client certificate is available ('{0}').", chosenCertSelectorResultData.GetSubjectName());
                }
                else
                {
                    log.Write(Rebex.LogLevel.Debug, "TLS", "No suitable client certificate is available.");
                }
            }
        }
        else if (chosenCertificateFormat.IsNone)
        {
            return Tls13Error.HandshakeFailure(NoCertificateSelectedMessage);
        }

        ////// Certificate //////

        ByteSegment<CertificateEntry> certificate = chosenCertificateFormat.HasValue ? certificateSigner.BuildCertificateChain(chosenCertificateFormat.GetValue()) : ByteSegment<CertificateEntry>.Empty;

        // The Certificate message echoes the request's context, and uses an empty context when no
        // request exists.
        var certificateMessage = new CertificateMessage2((certificateRequest.HasValue ? certificateRequest.GetValue().RequestContext : ByteSegment<byte>.Empty), certificate);

        // The Certificate entry is recorded in the message list before serialization, so it stays
        // in the list even when serializing or handling it fails.
        messages.Add(new HandshakeState2(certificateMessage, (Optional<TrafficKeyStateBase>)keySchedule, false, messageKeyPairOwnMessage));

        // The request and Certificate payloads are added to the hash service only when the request
        // carries a non-empty context; otherwise the hash service is left unchanged here.
        if (certificateRequest.HasValue && certificateRequest.GetValue().HasContext())
        {
            hashService.AppendData(certificateRequest.GetValue().Payload);
            hashService.AppendData(certificateMessage.Payload);
        }

        Tls13Result<HandshakeMessage3> serializedCertificate = state.SerializeMessage(certificateMessage);

        // Certificate is serialized and handled first, then CertificateVerify is sent; an error at
        // any stage stops the chain and is returned instead of the selected certificate.
        return OutcomeExtensions.BindThenMap(
            OutcomeExtensions.BindThenMap(serializedCertificate, message => state.HandleMessage(message), (message, handled) => new AuthPair<HandshakeMessage3, HandshakeMessage3>(message, handled)),
            pair => SendCertificateVerify(messages, messageKeyPairOwnMessage, certificateRequest, certificateSigner, chosenCertificateFormat, (Optional<TrafficKeyStateBase>)keySchedule, hashService, state, log),
            (pair, sentMessages) => chosenCertificateFormat);
    }

    #endregion Methods

    #region Helper Methods (6)

    /// <summary>
    /// Select certificate section.
    /// </summary>
    /// <param name="certificateSigner">certificate selector service.</param>
    /// <param name="knownCertificateFormats">List of all known certificate formats sorted by descending priority.</param>
    /// <param name="messageCertificateRequest">messages certificate request.</param>
    /// <param name="role">Role of this end point.</param>
    /// <param name="keyExchangeAuthenticationSignatureAlgorithms">List of signature schemes that are 
    /// supported by peer for use in digital signatures.
    /// This list is included in key exchange messages and peer public keys are stored in Certificate message.</param>
    /// <param name="remoteSignatureAlgorithms">List of signature schemes that are 
    /// supported by peer for use in digital signatures.
    /// This list is included in client_hello, certificate or certificate request messages.</param>
    /// <returns>Selected certificate, if any.</returns>
    public static Optional<CertificateChain> SelectClientCertificate(CertificateSigner2 certificateSigner, ByteSegment<CertificateChain> knownCertificateFormats, Optional<CertificateRequestMessage2> messageCertificateRequest, EndPointRole role, ByteSegment<SignatureScheme3> keyExchangeAuthenticationSignatureAlgorithms, ByteSegment<SignatureScheme3> remoteSignatureAlgorithms)
    {
        // For a non-client role, selection depends only on the two signature scheme lists and
        // ignores any certificate request.
        if (role != EndPointRole.Client)
        {
            return certificateSigner.BuildChainFromCertificates(knownCertificateFormats, keyExchangeAuthenticationSignatureAlgorithms, remoteSignatureAlgorithms);
        }

        Optional<HandshakeExtension> clientCertificateAuthenticationExtension = messageCertificateRequest.HasValue ? messageCertificateRequest.GetValue().Find(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities) : Optional<HandshakeExtension>.None;

        // When no CertificateAuthorities extension is present, an empty list of names is passed to
        // the selector.
        ByteSegment<DistinguishedName> distinguishedNames = clientCertificateAuthenticationExtension.HasValue ? clientCertificateAuthenticationExtension.GetValue().AsType<CertificateAuthoritiesExtension>().Authorities : ByteSegment<DistinguishedName>.Empty;

        return certificateSigner.ParseCertificateList(distinguishedNames);
    }

    /// <summary>
    /// Build CertificateVerify message and create, protect and write CertificateVerify record to send.
    /// </summary>
    /// <param name="messages">List of handshake messages.</param>
    /// <param name="messageKeyPairOwnMessage">If it is true, KeyPair is own messages. Otherwise it is peer messages.</param>
    /// <param name="certificateRequest">Certificate request message, if any.</param>
    /// <param name="certificateSigner">Certificate signer service.</param>
    /// <param name="selectedCertificate">Selected certificate, if any.</param>
    /// <param name="keySchedule">Key schedule result instance.</param>
    /// <param name="hashService">Hash service instance.</param>
    /// <param name="state">State of TLS handshake.</param>
    /// <param name="log">Log context.</param>
    /// <returns>List of handshake messages or error message.</returns>
    private static Tls13Result<System.Collections.Generic.List<HandshakeState2>> SendCertificateVerify(System.Collections.Generic.List<HandshakeState2> messages, bool messageKeyPairOwnMessage, Optional<CertificateRequestMessage2> certificateRequest, CertificateSigner2 certificateSigner, Optional<CertificateChain> selectedCertificate, Optional<TrafficKeyStateBase> keySchedule, HashService hashService, HandshakeConnectionState state, IScopedLogger log)
    {
        // With no certificate selected, CertificateVerify is skipped entirely and the message list
        // is returned as it is.
        if (selectedCertificate.IsNone)
        {
            return messages;
        }

        // The peer's signature schemes come from the CertificateRequest when one exists, otherwise
        // from the latest ClientHello; either extension is read with GetValue, so it must already
        // be present.
        Optional<HandshakeExtension> signatureAlgorithmsExtension = certificateRequest.HasValue
            ? certificateRequest.GetValue().Find(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms)
            : state.LatestClientHello.GetValue().Find(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms);

        SignatureAlgorithmsExtension signatureAlgorithms = signatureAlgorithmsExtension.GetValue().AsType<SignatureAlgorithmsExtension>();

        var messageSignatureAlgorithms = state.ConnectionOptions.SignatureAlgorithms;

        var clientSupportedSignAlgs = signatureAlgorithms.SupportedSignatureAlgorithms;

        // Intersect keeps the order of the peer's list and drops duplicates, so the peer's
        // preference order is passed on to the signer.
        System.Collections.Generic.IEnumerable<SignatureScheme3> intersectedAlgorithms = System.Linq.Enumerable.Intersect(clientSupportedSignAlgs, messageSignatureAlgorithms);

        if (state.EndPointRole == EndPointRole.Client)
        {
            log.Write(Rebex.LogLevel.Info, "TLS", "Performing client certificate authentication.");
        }

        // The signature covers the hash as it stands at this moment, so all earlier messages must
        // already be in the hash service before this call.
        Rebex.Net.Tls13.CryptoServices.TranscriptHashSignatureAlgorithmPair sig = certificateSigner.SignTranscriptHash(
           selectedCertificate.GetValue().LeafCertificate,
           intersectedAlgorithms,
           hashService.Hash,
           state.EndPointRole);

        if (LogWriter.IsEnabled(log, Rebex.LogLevel.Debug))
        {
            LogWriter.WriteFormat(log, Rebex.LogLevel.Debug, "TLS", "Generated CertificateVerify message with {0} signature.", TlsHelpers.GetSignatureSchemeName(sig.SignatureAlgorithm));
        }

        var certificateVerifyMessage = new CertificateVerifyMessage2(sig.SignatureAlgorithm, sig.Signature);

        messages.Add(new HandshakeState2(certificateVerifyMessage, keySchedule, false, messageKeyPairOwnMessage));

        var certVerW8Peer = state.SerializeMessage(certificateVerifyMessage);

        // The transcript is updated with CertificateVerify only after it has been serialized and
        // handled successfully.
        return OutcomeExtensions.BindThenMap(OutcomeExtensions.BindThenMap(certVerW8Peer, cvpl => state.HandleMessage(cvpl), (cvpl, cvplr) => new VerifyPair<HandshakeMessage3, HandshakeMessage3>(cvpl, cvplr)), cvplr => UpdateTranscriptWithCertificateVerify(hashService, certificateRequest, certificateVerifyMessage),
                               (cvplr, result) => messages);
    }

    /// <summary>
    /// Certificate verify section.
    /// </summary>
    /// <param name="hashService">Hash service instance.</param>
    /// <param name="certificateRequest">Certificate request message, if any.</param>
    /// <param name="certificateVerifyMessage">Certificate verify message.</param>
    /// <returns>Empty result or error message.</returns>
    private static Tls13Result<Unit> UpdateTranscriptWithCertificateVerify(HashService hashService, Optional<CertificateRequestMessage2> certificateRequest, CertificateVerifyMessage2 certificateVerifyMessage)
    {
        // Without a CertificateRequest nothing is added to the hash service here.
        if (certificateRequest.IsNone)
        {
            return Unit.Value;
        }

        // As with Certificate, CertificateVerify is hashed only when the request context is
        // non-empty, which keeps both messages consistent.
        if (certificateRequest.GetValue().HasContext())
        {
            hashService.AppendData(certificateVerifyMessage.Payload);
        }

        return Unit.Value;
    }

    /// <summary>
    /// Build Finished message and create, protect and write Finished record to send.
    /// </summary>
    /// <param name="messages">List of handshake messages.</param>
    /// <param name="messageKeyPairOwnMessage">If it is true, KeyPair is own messages. Otherwise it is peer messages.</param>
    /// <param name="calculateVerifyDataFunc">Function that calculates the verify data.</param>
    /// <param name="keyScheduleResult">Key schedule result instance.</param>
    /// <param name="enableDisposingOfTheLastSecret">If it is true, TLS dispose of all secrets when it can.</param>
    /// <param name="hashService">Hash service instance.</param>
    /// <param name="state">State of TLS handshake.</param>
    /// <returns>List of handshake messages or error message.</returns>
    public static Tls13Result<System.Collections.Generic.List<HandshakeState2>> CreateFinished(System.Collections.Generic.List<HandshakeState2> messages, bool messageKeyPairOwnMessage, System.Func<Secret, TranscriptHash, Rebex.Security.Cryptography.HashingAlgorithmId, ByteSegment<byte>> calculateVerifyDataFunc, TrafficKeyStateBase keyScheduleResult, bool enableDisposingOfTheLastSecret, HashService hashService, HandshakeConnectionState state)
    {
        // The Finished entry is added to the message list only after the message has been built
        // and handled successfully; on error the list is left unchanged.
        return OutcomeExtensions.Map(OutcomeExtensions.Map(buildFinishedMessage(keyScheduleResult.KeyScheduleSecrets, calculateVerifyDataFunc, hashService, state), finishedMessage => new MessagePair<FinishedMessage2, HandshakeState2>(finishedMessage, AddFinishedMessage(finishedMessage, keyScheduleResult, messages, messageKeyPairOwnMessage, enableDisposingOfTheLastSecret))), finishedPair => messages);
    }

    /// <summary>
    /// Build Finished message and create, protect and write Finished record to send.
    /// </summary>
    /// <param name="secrets">Traffic secrets.</param>
    /// <param name="calculateVerifyDataFunc">Function that calculates the verify data.</param>
    /// <param name="hashService">Hash service instance.</param>
    /// <param name="state">State of TLS handshake.</param>
    /// <returns>Finished message or error message.</returns>
    private static Tls13Result<FinishedMessage2> buildFinishedMessage(TrafficSecrets secrets, System.Func<Secret, TranscriptHash, Rebex.Security.Cryptography.HashingAlgorithmId, ByteSegment<byte>> calculateVerifyDataFunc, HashService hashService, HandshakeConnectionState state)
    {
        EndPointRole trustType = state.EndPointRole;

        // The secret is chosen by this end point's role: the client secret for a client and the
        // server secret for any other role.
        Secret clientApplicationTrafficSecret = trustType == EndPointRole.Client ? secrets.ClientSecret : secrets.ServerSecret;

        var hash = hashService.Hash;

        // The verify data uses the hash as it stands now, so the Finished message itself is not
        // included in it.
        var verifyData = calculateVerifyDataFunc(clientApplicationTrafficSecret, hash, hashService.HashingAlgorithmId);

        var finishedMessage = new FinishedMessage2(verifyData);

        Tls13Result<HandshakeMessage3> sendHndshk = state.SerializeMessage(finishedMessage);

        // The finished message object is passed to HandleMessage, not the serialized form.
        return OutcomeExtensions.BindThenMap(sendHndshk, hsk => state.HandleMessage(finishedMessage), ((finMsg, result) => finishedMessage));
    }

    /// <summary>
    /// Create protecteded handshake message for sending and add protected handshake message into the list of handshake messages
    /// </summary>
    /// <param name="message">Handshake message.</param>
    /// <param name="keyScheduleResult">Key schedule result instance.</param>
    /// <param name="messages">List of handshake messages.</param>
    /// <param name="messageKeyPairOwnMessage">If it is true, KeyPair is own messages. Otherwise it is peer messages.</param>
    /// <param name="disposeTheLastSecret">If it is true, TLS dispose of all secrets when it can.</param>
    /// <returns>The added handshake message entry.</returns>
    private static HandshakeState2 AddFinishedMessage(FinishedMessage2 message, TrafficKeyStateBase keyScheduleResult, System.Collections.Generic.ICollection<HandshakeState2> messages, bool messageKeyPairOwnMessage, bool disposeTheLastSecret)
    {
        var protctedToSend = new HandshakeState2(message, (Optional<TrafficKeyStateBase>)keyScheduleResult, disposeTheLastSecret, messageKeyPairOwnMessage);

        messages.Add(protctedToSend);

        return protctedToSend;
    }

    #endregion Helper Methods
}
