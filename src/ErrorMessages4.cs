/// <summary>
/// Holds the fixed English texts for socket, TLS/SSL negotiation, certificate verification, session
/// and timeout errors as compile-time string constants. Entries that contain {0}, {1} or {2} are
/// composite format strings, so a caller must fill them, for example with string.Format, before
/// showing them. The other entries are used exactly as written. Because the values are const, they
/// are copied into the calling code when it is compiled, so any code that uses a changed text must
/// be rebuilt to pick up the new wording.
/// </summary>
internal class ErrorMessages4
{
    public const string ParametersInUseMessage = "Cannot change parameters that are being used for a socket at the moment.";
    /// <summary>
    /// The {0} slot takes the part of the method name after End. For example, "Receive" gives
    /// "EndReceive was already called for this operation."
    /// </summary>
    public const string EndAlreadyCalledMessage = "End{0} was already called for this operation.";
    /// <summary>
    /// This message and the next two name the socket kinds the layer accepts. A caller picks
    /// whichever one matches the check that failed.
    /// </summary>
    public const string StreamSocketOnlyMessage = "Only stream sockets are supported.";
    public const string NonBlockingNotSupportedMessage = "Non-blocking sockets are not supported.";
    public const string TcpSocketOnlyMessage = "Only TCP sockets are supported.";
    public const string SecuredListenNotSupportedMessage = "Unable to listen on a secured socket.";
    public const string SocketAlreadySecuredMessage = "Socket is already secured.";
    public const string SocketNotSecuredMessage = "Socket has not been secured yet.";
    public const string SessionAlreadyCachedMessage = "This session was already added into session cache.";
    /// <summary>
    /// This is the general text for secure communication failures. More specific messages below
    /// name the exact cause.
    /// </summary>
    public const string SecureCommunicationError = "An exception in secure communication has occurred.";
    public const string ProtocolVersionNotSpecified = "TLS/SSL protocol version not specified or not allowed.";
    /// <summary>
    /// This message and the next one differ in meaning. "Not enabled" refers to a version the
    /// client could use but has switched off, while "not supported" refers to a version the client
    /// cannot use at all.
    /// </summary>
    public const string ClientVersionNotEnabled = "Server is trying to use a version of TLS/SSL protocol that is not enabled at the client.";
    public const string ClientVersionNotSupported = "Server is trying to use a version of TLS/SSL protocol that is not supported by the client.";
    public const string CurveNotSupportedByClient = "Server is trying to use a curve that is not supported by the client.";
    /// <summary>
    /// The {0} slot takes the name of the protocol the server chose. The matching server-side text
    /// is ProtocolNotEnabledAtServer.
    /// </summary>
    public const string ProtocolNotEnabledAtClient = "Server is trying to use {0} protocol that is not enabled at the client.";
    public const string HigherVersionRequested = "Server is trying to use a higher version of the TLS/SSL protocol that requested by the client.";
    public const string ServerVersionNotEnabled = "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.";
    /// <summary>
    /// The {0} slot takes the protocol name the client offered, mirroring
    /// ProtocolNotEnabledAtClient.
    /// </summary>
    public const string ProtocolNotEnabledAtServer = "Client is trying to use {0} protocol that is not enabled at the server.";
    public const string UnsupportedProtocolVersion = "Unsupported TLS/SSL protocol version.";
    public const string UnsupportedCipherSuite = "Unsupported cipher suite.";
    public const string UnexpectedCipherSuite = "Unexpected cipher suite.";
    public const string UnsupportedMacAlgorithm = "Unsupported MAC algorithm.";
    public const string UnsupportedAlgorithm = "Unsupported algorithm.";
    public const string UnexpectedAlgorithm = "Unexpected algorithm.";
    public const string UnsupportedEntity = "Unsupported entity.";
    public const string UnsupportedKey = "Unsupported key.";
    public const string UnexpectedInput = "Unexpected input.";
    public const string RenegotiationRejected = "Renegotiation rejected by the remote connection end.";
    public const string SecureRenegotiationFailure = "Secure renegotiation failure.";
    public const string NegotiationFailure = "Negotiation failure.";
    public const string PkcsPaddingRequired = "Only PKCS #1 padding scheme is supported for client certificate authentication in TLS 1.2.";
    public const string FinishedWithoutChangeCipherSpec = "Received Finished, but the preceding ChangeCipherSpec was missing.";
    public const string UnknownHandshakeMessage = "Received unknown handshake message.";
    /// <summary>
    /// The {0} slot takes the message kind. For example, "ClientHello" gives "Invalid ClientHello
    /// message."
    /// </summary>
    public const string InvalidMessageFormat = "Invalid {0} message.";
    public const string InvalidSessionId = "Message with invalid SessionID.";
    public const string InvalidFinishedVerifyData = "Invalid Finished verify data.";
    public const string NoSupportedCipher = "Client provided no supported cipher.";
    /// <summary>
    /// This message and the two after it describe configurations where every usable choice of one
    /// kind has been switched off. No valid negotiation can take place in that case.
    /// </summary>
    public const string NoCipherSuites = "All usable cipher suites have been disabled.";
    public const string EllipticCurvesDisabled = "All usable elliptic curves have been disabled.";
    /// <summary>
    /// This is the only message here that points the user to outside reading. It also names
    /// elliptic curve support as a precondition for TLS 1.3.
    /// </summary>
    public const string Tls13RequiresEllipticCurves = "TLS 1.3 requires elliptic curve cryptography, which needs a plugin on this platform. See https://www.tlsvendor.example/kb/elliptic-curve-plugins/ for more information.";
    public const string NoSignatureAlgorithms = "All usable signature algorithms have been disabled.";
    public const string Ssl2OnlyClient = "Client only supports the deprecated SSL 2.0 protocol";
    /// <summary>
    /// The {0} slot takes the item that arrived out of order. For example, "ChangeCipherSpec" gives
    /// "Received unexpected ChangeCipherSpec."
    /// </summary>
    public const string UnexpectedMessageReceived = "Received unexpected {0}.";
    public const string UnencryptedApplicationData = "Received unencrypted application data.";
    public const string DeprecatedSsl2Message = "Received unsupported and deprecated SSL 2.0 message.";
    public const string ConnectionClosedByRemote = "Connection was closed by the remote connection end.";
    public const string SocketClosed = "Socket was closed.";
    /// <summary>
    /// Like EndAlreadyCalledMessage, the {0} slot takes the method name suffix. For example, "Send"
    /// gives "Invalid argument for EndSend method."
    /// </summary>
    public const string InvalidEndArgument = "Invalid argument for End{0} method.";
    public const string CertificateVerifierException = "An exception occurred in certificate verifier.";
    public const string CertificateRequestHandlerException = "An exception occurred in certificate request handler.";
    /// <summary>
    /// In this group of verifier rejection texts, {0} takes the certificate's role and starts the
    /// sentence. For example, "Server" gives "Server certificate was rejected by the verifier
    /// because it is bad ...".
    /// </summary>
    public const string CertificateBadRejected = "{0} certificate was rejected by the verifier because it is bad (certificate is corrupt, contains signatures that do not verify correctly, etc.).";
    public const string CertificateInvalidKeyUsage = "{0} certificate was rejected by the verifier because of invalid key usage.";
    public const string CertificateUnsupportedRejected = "{0} certificate was rejected by the verifier because it is unsupported.";
    public const string CertificateRevokedRejected = "{0} certificate was rejected by the verifier because it is revoked.";
    public const string CertificateExpiredRejected = "{0} certificate was rejected by the verifier because it has expired.";
    public const string CertificateUnknownAuthority = "{0} certificate was rejected by the verifier because of an unknown certificate authority.";
    /// <summary>
    /// This is the only entry here with three arguments: {0} is the role, {1} is the certificate's
    /// common name and {2} is the expected hostname. For example, ("Server", "alpha", "beta") gives
    /// "Server certificate was rejected by the verifier because the certificate's common name
    /// 'alpha' does not match the hostname 'beta'."
    /// </summary>
    public const string CertificateNameMismatch = "{0} certificate was rejected by the verifier because the certificate's common name '{1}' does not match the hostname '{2}'.";
    public const string CertificateOtherProblem = "{0} certificate was rejected by the verifier because of other problem.";
    /// <summary>
    /// The {0} slot takes the role in lower-case position, mid-sentence, unlike the rejection texts
    /// above, where it starts the sentence.
    /// </summary>
    public const string RevocationCheckUnavailable = "Unable to perform revocation check of the {0} certificate.";
    public const string VerifierUnsupportedSignatureAlgorithm = "{0} certificate signature algorithm is not supported on this platform.";
    /// <summary>
    /// This text has no slot, because the hostname it would compare against is not known.
    /// </summary>
    public const string CommonNameUnverifiable = "Certificate's common name could not be verified because the target host name is unknown.";
    /// <summary>
    /// This message and the next one take the same {0} message name. The choice between them
    /// depends on which side sent the message.
    /// </summary>
    public const string ReceivedFromClient = "Received {0} from a client.";
    public const string ReceivedFromServer = "Received {0} from a server.";
    public const string ServerHelloDoneWithoutCertificate = "Received ServerHelloDone, but the certificate was not received from the server.";
    public const string UnexpectedAnonymousCertificate = "Received unexpected server certificate while negotiating anonymous cipher.";
    public const string UnsuitableServerCertificate = "Received unsuitable server certificate.";
    public const string ServerHelloDoneHandshakePending = "Received ServerHelloDone, but another handshake is already pending.";
    public const string ServerKeyExchangeSignatureUnverifiable = "Unable to verify ServerKeyExchange signature.";
    public const string ServerKeyExchangeNotFromServer = "ServerKeyExchange message was not sent by the server.";
    public const string InvalidKeyLengthForExportableCipher = "Invalid key length for exportable cipher.";
    /// <summary>
    /// This is used when a silent unprotect is requested while a send or receive is still running.
    /// </summary>
    public const string SilentUnprotectInProgress = "Silent unprotect is not possible at the moment, because sending or receiving is in progress.";
    public const string OperationTimedOut = "The operation was not completed within the specified time limit.";
    /// <summary>
    /// OperationTimedOut reports an expired limit, whereas this message reports a bad limit value
    /// passed in.
    /// </summary>
    public const string TimeoutOutOfRange = "Timeout is out of range of valid values.";
    public const string ChainEmpty = "The chain is empty.";
    /// <summary>
    /// This text checks only the first certificate of a chain, after ChainEmpty has ruled out an
    /// empty chain.
    /// </summary>
    public const string ChainMissingPrivateKey = "The first certificate in the chain does not have an associated private key.";
    public const string SocketTypeUnsupported = "The operation is not supported on the underlying socket type.";
    public const string WeakDiffieHellmanPrime = "Ephemeral Diffie-Hellman prime received from the server is considered weak.";
    public const string UnsupportedCurve = "Unsupported curve.";
    public const string ServerCertificateNoPrivateKey = "Specified server certificate has no associated private key.";
    public const string ServerCertificateMissing = "Server certificate was not specified.";
    public const string InvalidExtensionData = "Invalid extension data.";
    public const string InvalidServerNameExtension = "ClientHello.ServerName extension is invalid.";
    public const string InvalidClientAlpnExtension = "ClientHello.ApplicationLayerProtocolNegotiation extension is invalid.";
    public const string InvalidServerAlpnExtension = "ServerHello.ApplicationLayerProtocolNegotiation extension is invalid.";
    /// <summary>
    /// This message and the next one report a second concurrent operation in the same direction.
    /// </summary>
    public const string ReceiveInProgress = "Another Receive operation is in progress.";
    public const string SendInProgress = "Another Send operation is in progress.";
    public const string InvalidCertificateStatus = "Invalid CertificateStatus data.";
    public const string OcspResponseParseError = "An exception occured while parsing OCSP response.";
    public const string RequiresTls13 = "This operation requires TLS 1.3 or higher.";
    public const string RequiresServerTls13Socket = "This operation requires server-side TLS 1.3 socket.";
    /// <summary>
    /// This follows the other verifier rejection texts, with {0} taking the certificate's role.
    /// </summary>
    public const string CertificateOcspUnacceptable = "{0} certificate was rejected by the verifier because the OCSP response is unacceptable.";

    /// <summary>
    /// The private constructor stops the class from being instantiated from outside, so its only
    /// use is as a holder for these constants.
    /// </summary>
    private ErrorMessages4()
    {
    }
}
