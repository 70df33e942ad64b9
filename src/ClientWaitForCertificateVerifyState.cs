/*
 * Processes the server's CertificateVerify message on the client side of a TLS 1.3 handshake. The
 * signature algorithm is checked against the ClientHello offer and the certificate service. Next,
 * the chain from the earlier Certificate message is parsed, any stapled OCSP response is attached
 * to its first certificate, and the chain is validated for the server name. Then the signature is
 * verified over the transcript hash. Each step returns a Tls13Result, and OutcomeExtensions chains
 * the steps. On success the chain is stored in LocalSecret and the connection's ResumptionKey, and
 * the state advances to ClientWaitForFinished.
 */
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ClientWaitForCertificateVerifyState : HandshakeConnectionState
{
    private const string err_SignatureAlgorithmNotInClientHello =
        "CertificateVerify signature uses signature algorithm which is not allowed " +
        "by the ClientHello-SignatureAlgorithms extension.";
    private const string err_forbiddenSignatureSignature =
        "CertificateVerify signature uses signature algorithm which is not allowed " +
        "by TLS 1.3 protocol.";
    private const string err_incompatibleSignatures =
        "CertificateVerify signature uses signature algorithm which is not compatible " +
        "with the provided certificate's public key.";
    private const string err_certificateValidationFailed = "Validation of Server Certificate failed with: {0}.";
    private const string err_verificationSignatureBad = "Bad Server CertificateVerify.Signature.";
    private const string err_unableToBuildChain = "Cannot build valid certificate chain.";
    private const string err_ocspResponseNotSuccess = "OCSP response status is: '{0}'. Expected 'Success' status.";
    private const string err_ocspResponseNotIncluded = "StatusRequest extension does not contain OSCP response.";
    private const string err_redundantOcspResponse =
       "CertificateEntry contains StatusRequest extension (OCSP) but ClientHello did not offer StatusRequest extension.";

    /// <summary>
    /// Used for every certificate-related decision here: algorithm support, parsing the entries,
    /// chain validation and signature verification.
    /// </summary>
    private readonly CertificateSigner2 m_certificateService;
    /// <summary>
    /// Shared connection info whose ResumptionKey is rewritten once the server certificate is
    /// accepted.
    /// </summary>
    private readonly TlsConnectionInfo m_tlsConnectionInfo;
    public ClientWaitForCertificateVerifyState(
        HandshakeContext3 tlsProtocol, HandshakeConnectionState previousState,
        MessageSerializer tlsEndpointSettings, CertificateSigner2 certificateService,
        TlsConnectionInfo tlsConnectionInfo)
        : base(tlsProtocol, tlsEndpointSettings, previousState, StateId.ClientWaitForCertificateVerify)
    {
        // Both dependencies are rejected early, so later methods dereference them without checks.
        if (certificateService == null)
            throw new System.ArgumentNullException("certificateService");

        if (tlsConnectionInfo == null)
            throw new System.ArgumentNullException("tlsConnectionInfo");

        m_certificateService = certificateService;
        m_tlsConnectionInfo = tlsConnectionInfo;
    }

    protected override Tls13Result<NextState> DispatchMessage(CertificateVerifyMessage2 message)
    {
        // The chain returned by parseCertificate is carried through HandleMessage; the handled
        // message itself is discarded by the selector.
        var handled = OutcomeExtensions.BindThenMap(
            parseCertificate(message),
            chain => HandleMessage(message),
            (chain, handledMessage) => chain);
        // Storing yields Unit, and only that Unit is passed on to build the next state.
        var stored = OutcomeExtensions.BindThenMap(
            handled,
            chain => storeServerCertificate(chain),
            (chain, unit) => unit);
        // The next state is created from this instance with the same Profile, targeting
        // ClientWaitForFinished.
        var nextState = OutcomeExtensions.Map(
            stored,
            unit => StateFactory.CreateNextState((Certificate2)this, StateId.ClientWaitForFinished, Profile));
        return OutcomeExtensions.Map(nextState, state => new NextState(state));
    }

    private Tls13Result<CertificateChain> parseCertificate(CertificateVerifyMessage2 handshakeMessage)
    {
        // These lookups expect the ClientStartHandshake, ClientHello and Certificate messages to
        // have been recorded by earlier states of this handshake.
        var startMessage = GetMessage<ClientStartHandshakeMessage>(HandshakeType2.ClientStartHandshake).GetValue();
        var clientHello = LatestClientHello.GetValue();
        var certificateMessage = GetMessage<CertificateMessage2>(HandshakeType2.Certificate).GetValue();
        var clientHelloSettings = startMessage.HandshakeSettings;
        var signatureAlgorithm = handshakeMessage.Algorithm;

        // The client's own signature_algorithms offer is the list the server's choice must come
        // from.
        var signatureAlgorithms = clientHello.Find(ExtensionType.SignatureAlgorithms)
            .GetValue().AsType<SignatureAlgorithmsExtension>().SupportedSignatureAlgorithms;

        // Checks run in a fixed order: offered by the client, then permitted by the service for
        // TLS 1.3, then compatible with the certificate key; the first two are checked before any
        // certificate parsing.
        if (!signatureAlgorithms.Any(x => x == signatureAlgorithm))
            return (Tls13Result<CertificateChain>)Tls13Error.IllegalParameter($"ClientWaitForCertificateVerifyState/parseCertificate  - {err_SignatureAlgorithmNotInClientHello}");
        if (!m_certificateService.IsSupportedSignatureAlgorithm(signatureAlgorithm))
            return (Tls13Result<CertificateChain>)Tls13Error.IllegalParameter($"ClientWaitForCertificateVerifyState/parseCertificate  - {err_forbiddenSignatureSignature}");

        // An unparseable entry list gives no chain and is reported as DecodeError rather than
        // IllegalParameter.
        var chain = m_certificateService.ParseCertificateEntries(certificateMessage.CertificateEntries);
        if (chain.IsNone)
            return (Tls13Result<CertificateChain>)Tls13Error.DecodeError($"ClientWaitForCertificateVerifyState/parseCertificate  - {err_unableToBuildChain}");

        // The parsed chain is disposed when this method returns, which is why the successful
        // result is a clone rather than this instance.
        using var certificateChain = chain.GetValue();
        if (!m_certificateService.HasSignatureAlgorithm(certificateChain, signatureAlgorithm))
        {
            return (Tls13Result<CertificateChain>)Tls13Error.IllegalParameter($"ClientWaitForCertificateVerifyState/parseCertificate  - {err_incompatibleSignatures}");
        }

        // The OCSP response is attached before validation, so the chain handed to
        // ValidateServerCertificate already carries it on its first certificate.
        var validated = OutcomeExtensions.BindThenMap(
            tryAssociateOcspResponseWithCertificate(certificateMessage, certificateChain),
            associated => validateCertificate(m_certificateService, certificateMessage, certificateChain, clientHelloSettings.ServerName),
            (associated, validatedCertificate) => validatedCertificate);
        // The transcript hash is read only after validation has succeeded and becomes the signed
        // context for the signature check.
        var hashed = OutcomeExtensions.Map(validated, unit => Transcript.GetValue().Hash);
        var verified = OutcomeExtensions.BindThenMap(
            hashed,
            transcriptHash => validateSignature(certificateChain, handshakeMessage, (ByteSegment<byte>)transcriptHash),
            (transcriptHash, valid) => valid);
        // Returns a fresh clone that outlives the disposed local chain; the caller receives
        // ownership of it.
        return OutcomeExtensions.Map(verified, unit => certificateChain.Clone());
    }

    private Tls13Result<Unit> storeServerCertificate(CertificateChain certificateChain)
    {
        // LocalSecret and the ResumptionKey each get a separate clone, so neither shares the
        // instance passed in.
        LocalSecret = (Optional<CertificateChain>)certificateChain.Clone();
        var previous = m_tlsConnectionInfo.ResumptionKey;
        // The pair keeps the first half of any previous ResumptionKey and replaces the second with
        // the server chain; with no previous key, the first half is empty.
        m_tlsConnectionInfo.ResumptionKey = (Optional<StorePair>)new StorePair(
            MaybeExtensions.Flatten(MaybeExtensions.Map(previous, x => x.First)),
            (Optional<CertificateChain>)certificateChain.Clone());
        return (Tls13Result<Unit>)Unit.Default;
    }

    private Tls13Result<Unit> validateCertificate(
        CertificateSigner2 certificateService, CertificateMessage2 certificateMessage,
        CertificateChain cert, ServerName2 serverName)
    {
        // Without a leaf certificate the log line omits the subject name.
        if (cert.LeafCertificate == null)
        {
            Logger.Log(LogLevel.Debug, "TLS", "Verifying server certificate.");
        }
        else
        {
            LogWriter.Write(Logger, LogLevel.Debug, "TLS", "Verifying server certificate ('{0}').", cert.LeafCertificate.GetSubjectName());
        }

        var res = certificateService.ValidateServerCertificate(cert, serverName);
        LogWriter.Write(Logger, LogLevel.Debug, "TLS", "Certificate verification result: {0}.", res);
        // Any result other than Accept fails the handshake. The alert description is derived from
        // that result, and log data records the chain and server name.
        if (res != TlsCertificateAcceptance.Accept)
            return (Tls13Result<Unit>)Tls13Error.FromMessageAndDescription(
                "ClientWaitForCertificateVerifyState/verifyCertificate - " + StringFormatter.Format(err_certificateValidationFailed, res),
                TlsHelpers.ToAlertDescription(res), LogDataExtensions.ToLogData(res, "server", cert, serverName.Value));
        return (Tls13Result<Unit>)Unit.Default;
    }

    private Tls13Result<Unit> validateSignature(
        CertificateChain publicKey, CertificateVerifyMessage2 message, ByteSegment<byte> exportedContext)
    {
        // The IsEnabled check avoids resolving the scheme name when debug logging is off.
        if (LogWriter.IsEnabled(Logger, LogLevel.Debug))
        {
            LogWriter.Write(Logger, LogLevel.Debug, "TLS", "Verifying server identity (CertificateVerify message with {0} signature).", TlsHelpers.GetSignatureSchemeName(message.Algorithm));
        }
        // The signature is checked against the leaf certificate's key over the transcript hash;
        // the verifier passes its own role, so the server's signing context is used. A mismatch
        // yields DecryptError.
        if (!m_certificateService.VerifyTranscriptHash(publicKey.LeafCertificate, message.Signature, message.Algorithm, exportedContext, EndPointRole.Client))
        {
            return (Tls13Result<Unit>)Tls13Error.DecryptError($"ClientWaitForCertificateVerifyState/validateSignature - {err_verificationSignatureBad}");
        }
        return (Tls13Result<Unit>)Unit.Default;
    }

    private Tls13Result<Unit> tryAssociateOcspResponseWithCertificate(
        CertificateMessage2 certificateMessage, CertificateChain chain)
    {
        // Only the first certificate entry is inspected for a StatusRequest extension.
        var certEntries = certificateMessage.CertificateEntries;
        var firstEntry = certEntries.First();
        var statusRequest = firstEntry.Find(ExtensionType.StatusRequest);
        // A server that staples nothing leaves the chain untouched and succeeds.
        if (statusRequest.IsNone)
            return (Tls13Result<Unit>)Unit.Default;

        var requests = LatestClientHello;
        // A stapled response the ClientHello never asked for is rejected as an unsupported
        // extension.
        if (!requests.GetValue().Contains(ExtensionType.StatusRequest))
        {
            if (statusRequest.IsSome)
                return (Tls13Result<Unit>)Tls13Error.UnsupportedExtension(
                    $"ClientWaitForCertificateVerifyState/tryAssociateOcspResponseWithCertificate - {err_redundantOcspResponse}");
        }
        var response = statusRequest.GetValue().AsType<StatusRequestExtension>();
        // An extension without an OCSP response, or with a non-Success status, fails with
        // BadCertificateStatusResponse.
        if (!response.HasOcspResponse)
            return (Tls13Result<Unit>)Tls13Error.BadCertificateStatusResponse($"ClientWaitForCertificateVerifyState/tryAssociateOcspResponseWithCertificate - {err_ocspResponseNotIncluded}");
        var ocspResponse = response.OcspResponses.GetValue();
        if (ocspResponse.OcspStatus != OcspResponseStatus.Success)
            return (Tls13Result<Unit>)Tls13Error.BadCertificateStatusResponse(
                $"ClientWaitForCertificateVerifyState/tryAssociateOcspResponseWithCertificate - {StringFormatter.Format(err_ocspResponseNotSuccess, ocspResponse.OcspStatus)}");

        // The accepted response is attached to the first certificate in the chain, which matches
        // the entry it was read from.
        chain[0].OcspResponse = (Optional<OcspResponse>)ocspResponse;

        return (Tls13Result<Unit>)Unit.Default;
    }
}
