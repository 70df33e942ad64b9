/// <summary>
/// Error message texts kept as constants, so each use embeds the text at compile time. Texts
/// containing {0}, {1} or {2} are composite format strings that need matching arguments.
/// SentPacketTooLong, for example, is passed with the packet length to StringFormatter.xhg. The
/// packet filters raise CompressionError, DecompressionError and SentPacketTooLong inside
/// SshException. The private constructor prevents creating instances, so callers only read the
/// constants through the type name.
/// </summary>
internal class ErrorMessages3 {
    /// <summary>
    /// This text needs one argument for {0}; with string.Format, too few arguments raise a
    /// FormatException.
    /// </summary>
    public const string UnexpectedPacket = "Unexpected packet {0}.";
    public const string UnsupportedPacket = "Unsupported packet {0}.";
    public const string WindowOverflow = "Window overflow.";
    /// <summary>
    /// There are two placeholders here: in the final text, {0} is followed by a semicolon and {1}
    /// by a period.
    /// </summary>
    public const string CannotOpenChannel = "Cannot open channel; {0}. {1}.";
    public const string SessionChannelOnly = "This method can only open session channels.";
    public const string ChannelClosed = "The channel has been closed.";
    public const string RequestFailed = "The request has failed.";
    public const string NamedRequestFailed = "The '{0}' request has failed.";
    public const string ChannelNotConnected = "The channel is not connected.";
    public const string PortAlreadyForwarded = "The specified port is already forwarder.";
    public const string ForwardingHandleInvalid = "The specified forwarding handle is no longer valid.";
    public const string PortForwardingStartFailed = "Unable to start port forwarding.";
    public const string PortForwardingStopFailed = "Unable to stop port forwarding.";
    public const string SessionParametersLocked = "Cannot change parameters that are being used for a session.";
    public const string ConnectionClosedByServer = "The connection was closed by the server.";
    public const string ConnectionAborted = "The connection was aborted.";
    public const string ConnectionLost = "The connection was lost.";
    public const string SshConnectionFailed = "The SSH connection failed.";
    public const string MissingReadState = "Missing read state.";
    public const string InvalidSessionState = "Cannot perform requested operation in current session state.";
    public const string UnknownChannelPacket = "Packet for non-existent channel received.";
    public const string ServiceNotImplemented = "Requested service is not implemented.";
    /// <summary>
    /// The argument for {0} lands between "Unexpected" and "message".
    /// </summary>
    public const string UnexpectedMessage = "Unexpected {0} message received.";
    /// <summary>
    /// This line and the next name transport message types literally rather than through a
    /// placeholder, so they need no formatting.
    /// </summary>
    public const string DuplicateNewKeys = "Duplicate SSH_MSG_NEWKEYS received.";
    public const string KexInitNotFirst = "SSH_MSG_KEX_INIT was not the first packet.";
    public const string SessionAlreadyConnected = "The session has already been connected.";
    public const string UnsupportedProtocolVersion = "Unsupported protocol version.";
    public const string WelcomeMessageTooLong = "Welcome message is too long.";
    public const string NoCommonAlgorithm = "The client and the server have no common {0} algorithm.";
    public const string NegotiationFailed = "Negotiation failed.";
    public const string ServerKeyRejected = "The server key was rejected by the client.";
    public const string AlreadyAuthenticated = "Already authenticated.";
    public const string AuthenticationInProgress = "Authentication is already in progress.";
    public const string PasswordChangeRequired = "The user must change the password first.";
    /// <summary>
    /// The argument for {0} appears inside single quotes after the colon, as a single string.
    /// </summary>
    public const string NoSuitableAuthMethod = "No suitable authentication method is supported. Supported methods: '{0}'.";
    public const string InteractiveAuthRejected = "Interactive authentication announced but rejected.";
    /// <summary>
    /// This is like the previous text: {0} is one quoted string placed after the colon.
    /// </summary>
    public const string PartialAuthentication = "Authentication was partially successful, but server requires additional authentication with: '{0}'.";
    /// <summary>
    /// This text takes two arguments: {0} goes inside quotes and {1} goes in parentheses after
    /// "pass".
    /// </summary>
    public const string PromptNotAnswerable = "Authentication prompt '{0}' (pass {1}) cannot be answered programmatically. Use AuthenticationRequest event instead.";
    public const string MissingRequestHandler = "Interactive authentication cannot continue due to missing request handler.";
    public const string AuthenticationCanceled = "Authentication canceled.";
    public const string AuthenticationRejected = "Authentication attempt rejected by the server.";
    public const string KeyOrPasswordRequired = "Either private key or password must be specified.";
    public const string PacketSendError = "Error while sending packet.";
    public const string DataReceiveError = "Error while receiving data.";
    public const string HostKeyAlgorithmMismatch = "Host key algorithm mismatch.";
    public const string InvalidServerSignature = "Server signature is not valid.";
    public const string MissingAlgorithm = "Missing algorithm.";
    public const string UnsupportedHostKeyAlgorithm = "Unsupported host key algorithm.";
    public const string UnsupportedHashAlgorithm = "Unsupported hash algorithm.";
    public const string InvalidBase64 = "Invalid Base-64 encoding.";
    public const string IncorrectCredentials = "A supplied password or user name is incorrect.";
    public const string UserNameRejected = "A supplied user name not accepted by the server.";
    public const string CredentialsRejected = "Supplied credentials not accepted by the server.";
    public const string PublicKeyRejected = "A public key corresponding to the supplied private key was not accepted by the server or the user name is incorrect.";
    public const string PasswordNotChanged = "The password was not changed because the new password was not acceptable.";
    public const string PasswordChangeUnsupported = "The password has not been changed. Either password changing was not supported, or the old password was bad.";
    public const string PasswordChangedAuthFailed = "Password was changed but authentication was failed for another reason.";
    public const string KeyAcceptedWithoutSignature = "Server accepted public key without a signature.";
    public const string UnsupportedGssapiMechanism = "Unsupported GSSAPI mechanism.";
    public const string TargetHostnameRequired = "The target hostname needs to be specified.";
    public const string SspiNoAlgorithms = "None of the specified GSSAPI algorithms is supported.";
    public const string GssapiAuthRefused = "GSSAPI authentication refused by the server.";
    public const string GssapiAuthFailed = "GSSAPI authentication failed.";
    public const string InvalidDecoderState = "Invalid decoder state.";
    public const string UnexpectedDecoderError = "Unexpected decoder error.";
    /// <summary>
    /// {0} is the received byte count, formatted the same way as the sent variant below.
    /// </summary>
    public const string ReceivedPacketTooLong = "Received a packet that is too long - {0} bytes.";
    /// <summary>
    /// EncryptingFilter.WritePacketFrame formats this with the packet length once it exceeds
    /// 16777215, giving for example "... too long - 16777216 bytes."
    /// </summary>
    public const string SentPacketTooLong = "Attempt to send a packet that is too long - {0} bytes.";
    public const string InvalidPacket = "Received invalid packet.";
    public const string InvalidDataPacket = "Received invalid data packet.";
    public const string InvalidMac = "Message authentication code is invalid.";
    public const string OperationTimeout = "The operation was not completed within the specified time limit.";
    public const string FtpNotSupported = "Rebex SFTP/SSH does not support FTP or FTP/SSL protocol. Use Rebex FTP/SSL component instead.";
    public const string SmtpNotSupported = "Rebex SFTP/SSH does not support SMTP protocol. Use Rebex Secure Mail component instead.";
    public const string ConnectionClosedNotSshServer = "The connection was closed by the server. Make sure you are connecting to an SSH or SFTP server.";
    public const string WelcomeTimeout = "Timeout exceeded while waiting for welcome message. Make sure you are connecting to an SSH or SFTP server.";
    public const string UnsupportedCompressionStream = "Unsupported compression stream.";
    /// <summary>
    /// CompressBlock uses this as the message of the SshException that wraps any deflate failure,
    /// keeping the cause as the inner exception.
    /// </summary>
    public const string CompressionError = "Error while compressing data.";
    /// <summary>
    /// DecompressBlock uses this the same way for any inflate failure.
    /// </summary>
    public const string DecompressionError = "Error while decompressing data.";
    public const string DecryptionError = "Error while decrypting data.";
    public const string NotConnectedToServer = "Not connected to the server.";
    public const string WeakDiffieHellmanPrime = "Diffie-Hellman prime received from the server is considered weak.";
    public const string DiffieHellmanPrimeTooLong = "Diffie-Hellman prime received from the server is too long.";
    public const string ServerKeyCheckError = "Error while checking server key.";
    /// <summary>
    /// This text has three placeholders: {0} is followed by 's, and {1} and {2} sit before "bits";
    /// all three must be supplied.
    /// </summary>
    public const string WeakRsaKey = "The {0}'s RSA key ({1} bits) is weaker than expected minimum ({2} bits).";
    public const string PrivateKeyNotSupported = "Private key is not supported by the server.";

    /// <summary>
    /// The constructor is private, so the type cannot be instantiated.
    /// </summary>
    private ErrorMessages3() { }
}
