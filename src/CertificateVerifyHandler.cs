/*
 * Handles the client's CertificateVerify on the server side of a TLS 1.3 handshake with client
 * authentication. It first checks the signature scheme against the signature_algorithms extension
 * of the CertificateRequest. It then parses the latest Certificate message into a chain and
 * validates both that chain and the CertificateVerify signature over the transcript hash. After
 * that it runs HandleMessage and stores the chain as RemoteSecret and in the connection's
 * resumption key. On success the handler moves to WaitFinished; a failing step yields a TLS error
 * such as illegal_parameter, decode_error, decrypt_error or an alert mapped from the validation
 * result.
 */
using System;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class CertificateVerifyHandler : HandshakeConnectionState
{
    /// <summary>
    /// Used both to parse and validate the client's chain and to verify the CertificateVerify
    /// signature against its leaf certificate.
    /// </summary>
    readonly CertificateSigner2 serverIdentificationValidation;
    /// <summary>
    /// Receives the client chain in its ResumptionKey once verification succeeds; the constructor
    /// requires it to be non-null.
    /// </summary>
    readonly TlsConnectionInfo tlsConnectionInfo;

    /// <summary>
    /// Message texts for the errors raised below; each is prefixed with a state path string when
    /// used.
    /// </summary>
    const string FailClientCertificateSignature = "Client certificate signature uses signature algorithm which is not allowed by the CertificateRequest-SignatureAlgorithms extension.";
    const string FailValidatingClientCertificate = "Validation of Client Certificate failed with: {0}.";
    const string FailClientCertificateVerifySignature = "Bad Client CertificateVerify.Signature.";
    const string FailCertificateChainBuilding = "Cannot build valid certificate chain.";

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateVerifyHandler"/> class.
    /// </summary>
    public CertificateVerifyHandler(
        HandshakeContext3 context,
        MessageSerializer serializer,
        HandshakeConnectionState previous,
        CertificateSigner2 serverIdentificationValidation,
        TlsConnectionInfo tlsConnectionInfo)
        : base(context, serializer, previous, StateId.WaitCertificateVerify)
    {
        if (tlsConnectionInfo == null)
            throw new ArgumentNullException(nameof(tlsConnectionInfo));

        this.serverIdentificationValidation = serverIdentificationValidation;
        this.tlsConnectionInfo = tlsConnectionInfo;
    }

    protected override Tls13Result<NextState> DispatchMessage(CertificateVerifyMessage2 certificateVerify)
    {
        // Steps run in this order: algorithm check, chain parse with certificate and signature
        // validation, HandleMessage, then storing the chain. The signature is therefore verified
        // against the transcript hash as it stood before HandleMessage ran on this
        // CertificateVerify. The anonymous types only carry the chain forward to StoreClientChain.
        var execute = OutcomeExtensions.BindThenMap(
            OutcomeExtensions.BindThenMap(
                OutcomeExtensions.BindThenMap(
                    GetHandshakeMessageForVerification(certificateVerify),
                    verified => ParseCertificate(certificateVerify),
                    (verified, chain) => new { verified, chain }),
                x => HandleMessage(certificateVerify),
                (x, handled) => new { x.chain, handled }),
            x => StoreClientChain(x.chain),
            (x, stored) => x);

        // The WaitFinished state is only built from a successful result of the whole chain above.
        return OutcomeExtensions.Map(execute, x => new NextState(StateFactory.CreateNextState(this, StateId.WaitFinished, Profile)));
    }

    Tls13Result<Unit> StoreClientChain(CertificateChain chain)
    {
        // Each holder gets its own Clone() result, so RemoteSecret and the resumption key do not
        // share one chain object.
        RemoteSecret = chain.Clone();
        // The resumption key is rebuilt with the new chain as its first part and its old second
        // part carried over. If there was no key, or its Second held nothing, Flatten leaves the
        // second part empty.
        tlsConnectionInfo.ResumptionKey = new StorePair(
            chain.Clone(),
            MaybeExtensions.Flatten(MaybeExtensions.Select(tlsConnectionInfo.ResumptionKey, pair => pair.Second)));
        return Unit.Value;
    }

    Tls13Result<CertificateChain> ParseCertificate(CertificateVerifyMessage2 certificateVerify)
    {
        // Takes the most recent Certificate message; Last() throws if none was recorded.
        CertificateMessage2 certificate = GetMessages<CertificateMessage2>().Last();
        Optional<CertificateChain> built = serverIdentificationValidation.ParseCertificateEntries(certificate.CertificateEntries);
        // A chain that cannot be built from the entries is reported as decode_error rather than as
        // a validation failure.
        if (built.IsNone)
            return Tls13Error.DecodeError("ServerWaitForCertificateVerifyState/parseCertificate - " + FailCertificateChainBuilding);

        // The built chain is disposed when the using block ends, so the success value is
        // chain.Clone() rather than chain itself.
        using (CertificateChain chain = built.GetValue())
        {
            return OutcomeExtensions.Map(
                OutcomeExtensions.BindThenMap(
                    ValidateCertificate(serverIdentificationValidation, chain),
                    validated => ValidateSignature(chain, certificateVerify),
                    (validated, signed) => new { validated, signed }),
                x => chain.Clone());
        }
    }

    Tls13Result<Unit> ValidateCertificate(CertificateSigner2 validator, CertificateChain certificate)
    {
        // The subject name is logged only when a leaf certificate exists.
        if (certificate.LeafCertificate == null)
            Logger.Write(LogLevel.Debug, "TLS", "Verifying client certificate.");
        else
            LogWriter.WriteFormat(Logger, LogLevel.Debug, "TLS", "Verifying client certificate ('{0}').", certificate.LeafCertificate.GetSubjectName());

        // The client chain goes through ValidateServerCertificate with a default ServerName2. Any
        // result other than Accept fails with an alert chosen by ToAlertDescription and log data
        // tagged "client".
        TlsCertificateAcceptance acceptance = validator.ValidateServerCertificate(certificate, default(ServerName2));
        LogWriter.WriteFormat(Logger, LogLevel.Debug, "TLS", "Certificate verification result: {0}.", acceptance);

        if (acceptance != TlsCertificateAcceptance.Accept)
            return Tls13Error.FromMessageAndDescription(
                "ServerWaitForCertificateVerifyState/verifyCertificate - " + StringFormatter.Format(FailValidatingClientCertificate, acceptance),
                TlsHelpers.ToAlertDescription(acceptance),
                LogDataExtensions.ToLogData(acceptance, "client", certificate, null));

        return Unit.Value;
    }

    Tls13Result<Unit> ValidateSignature(
        CertificateChain certificate,
        CertificateVerifyMessage2 certificateVerify)
    {
        // Guarded so the signature scheme name is only looked up when debug logging is enabled.
        if (LogWriter.IsEnabled(Logger, LogLevel.Debug))
            LogWriter.WriteFormat(Logger, LogLevel.Debug, "TLS", "Verifying client identity (CertificateVerify message with {0} signature).", TlsHelpers.GetSignatureSchemeName(certificateVerify.Algorithm));

        // Checks the signature with the leaf certificate over the current transcript hash, passing
        // the message's algorithm and EndPointRole.Server; a mismatch becomes decrypt_error.
        if (!serverIdentificationValidation.VerifyTranscriptHash(
                certificate.LeafCertificate, certificateVerify.Signature, certificateVerify.Algorithm, Transcript.GetValue().Hash, EndPointRole.Server))
            return Tls13Error.DecryptError("ServerWaitForCertificateVerifyState/validateSignature - " + FailClientCertificateVerifySignature);

        return Unit.Value;
    }

    Tls13Result<CertificateVerifyMessage2> GetHandshakeMessageForVerification(CertificateVerifyMessage2 data)
    {
        // Both GetValue calls expect that a CertificateRequest carrying a signature_algorithms
        // extension was recorded earlier in this handshake.
        CertificateRequestMessage2 request = GetMessage<CertificateRequestMessage2>(HandshakeType2.CertificateRequest).GetValue();
        ByteSegment<SignatureScheme3> supportedSignatureAlgorithms = request
            .Find(ExtensionType.SignatureAlgorithms)
            .GetValue()
            .AsType<SignatureAlgorithmsExtension>()
            .SupportedSignatureAlgorithms;

        // Rejects when no offered scheme equals the message's Algorithm. For example, if the
        // request offered two schemes and the client signed with a third, the result is
        // illegal_parameter; an empty list rejects every algorithm.
        if (supportedSignatureAlgorithms.All(algorithm => data.Algorithm != algorithm))
            return Tls13Error.IllegalParameter("ServerWaitForCertificateVerifyState/validateMessage - " + FailClientCertificateSignature);

        return data;
    }
}
