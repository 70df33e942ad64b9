/*
 * Defines the enumerations shared across the code: file-transfer and certificate-loading status
 * codes, channel, connection and handshake states, HTTP body framing, certificate and key usage
 * bits, protocol, cipher and group numbering, and file access options. Many types give two names
 * to one value to join two naming schemes. Such names are one constant, so a switch cannot list
 * both as case labels, a comparison cannot tell them apart, and Enum.ToString may print either.
 * Enums whose first member is 1 leave a default-initialized zero without a name.
 */
using System;

/// <summary>
/// Codes 0 to 15 and the certificate codes from 101 up share one type and collide only at 0, where
/// Ok, Success and NoError are one value. A certificate result of Success therefore also reads as
/// Ok.
/// </summary>
public enum StatusCode : int
{
    Ok = 0,
    EndOfFile = 1,
    NoSuchFile = 2,
    PermissionDenied = 3,
    Failure = 4,
    BadMessage = 5,
    NoConnection = 6,
    ConnectionLost = 7,
    OperationUnsupported = 8,
    InvalidHandle = 9,
    NoSuchPath = 10,
    FileAlreadyExists = 11,
    WriteProtect = 12,
    NoMedia = 13,
    NoSpaceOnFileSystem = 14,
    QuotaExceeded = 15,
    // Certificate loading results (CertificateUri); the second name of each pair is the one
    // CertificateErrorInfo uses.
    Success = 0,
    NoError = Success,
    InvalidFormat = 101,
    InvalidCertificateUri = InvalidFormat,
    InvalidStoreLocation = 102,
    UnknownParameter = 103,
    NotAllowedParameters = UnknownParameter,
    DuplicateParameter = 104,
    DuplicateParameters = DuplicateParameter,
    NotFound = 105,
    CertificateNotFound = NotFound,
    KeyFileNotFound = 106,
    PrivateKeyNotFound = KeyFileNotFound,
    CertificateMissing = 107,
    EmptyCertificateChain = CertificateMissing,
    CertificateLoadFailed = 108,
    InvalidCertificateFile = CertificateLoadFailed,
    KeyLoadFailed = 109,
    InvalidKeyFile = KeyLoadFailed,
    PrivateKeyMissing = 110,
    NoPrivateKey = PrivateKeyMissing,
    StoreOpenFailed = 111,
    CannotOpenStore = StoreOpenFailed,
    StoreReadFailed = 112,
    CannotIterateStore = StoreReadFailed,
    ChainBuildFailed = 113,
    CannotBuildChain = ChainBuildFailed,
    SearchFailed = 114,
    UnsupportedCertificateFormat = 115,
    Error = 116,
}

/// <summary>
/// File and Store reuse Off and On, so a File source is stored as 0 and a Store source as 1.
/// </summary>
public enum ToggleMode : int
{
    Off = 0,
    On = 1,
    // Where a certificate comes from (CertificateUri).
    File = Off,
    Store = On,
}

public enum ResultCode : int
{
    MemoryPort = 101,
}

public enum Priority : int
{
    None = 0,
    Rsa2 = 1,
    Ecdsa = 2,
    EcdsaBrainpool = 3,
    Ed25519 = 4,
}

internal enum ProcessingStep : int
{
    None = 0,
    Basic = 1,
    Standard = 2,
    Elevated = 3,
    uuk = 4,
}

/// <summary>
/// The bit values equal those of the .NET FileSystemRights members of the same names. This includes
/// the pairs ListDirectory/ReadData (1), CreateFiles/WriteData (2) and AppendData/CreateDirectories
/// (4), so a set bit cannot show which name of its pair was meant.
/// </summary>
[Flags]
internal enum ShareOptions : uint
{
    Traverse = 32u,
    ListDirectory = 1u,
    ReadData = 1u,
    ReadAttributes = 128u,
    ReadExtendedAttributes = 8u,
    CreateFiles = 2u,
    WriteData = 2u,
    AppendData = 4u,
    CreateDirectories = 4u,
    WriteAttributes = 256u,
    WriteExtendedAttributes = 16u,
    DeleteSubdirectoriesAndFiles = 64u,
    Delete = 65536u,
    ReadPermissions = 131072u,
    ChangePermissions = 262144u,
    TakeOwnership = 524288u,
}

/// <summary>
/// Initial and None are the same 0, the value a default-initialized field holds.
/// </summary>
internal enum ForwardMode : int
{
    None = 0,
    Initial = None,
    InboundOpened = 1,
    OutboundOpened = 2,
    Established = 3,
}

/// <summary>
/// Line through BufferFull continue the numbering after Close, so one FrameKind value covers both
/// the data, control and close frames and the HTTP parsing results without overlap.
/// </summary>
internal enum FrameKind : int
{
    Data = 0,
    Control = 1,
    Close = 2,
    // Frames of an HTTP message (FrameReader, BufferSegment).
    Line = 3,
    Invalid = 4,
    EndOfStream = 5,
    BufferFull = 6,
}

/// <summary>
/// The handshake states (101 to 104), Error (400) and the HTTP processor states (4 to 10) do not
/// overlap 0 to 3. Apart from the Idle and Active aliases, each value therefore has one name.
/// </summary>
internal enum ChannelState : int
{
    Initial = 0,
    Connecting = 1,
    Open = 2,
    Closed = 3,
    HandshakeStarted = 101,
    HandshakeSent = 102,
    HandshakeReceived = 103,
    HandshakeCompleted = 104,
    Error = 400,
    // States of an HTTP data processor (HttpRequestProcessor); a channel starts Idle. Active is
    // the state in which FinishProcessingAsync runs, that is Failed.
    Idle = Initial,
    ReadingHeadline = 4,
    ReadingHeaders = 5,
    ReadingBody = 6,
    Upgrading = 7,
    Tunneling = 8,
    Waiting = 9,
    Failed = 10,
    Active = Failed,
}

/// <summary>
/// Values 0 to 5 name transfer codings, and ContentLength through Unsupported continue at 6. The
/// error cases InvalidLength, Ambiguous and Unsupported each carry a second name, used by a
/// different caller.
/// </summary>
internal enum TransferEncodingKind : int
{
    None = 0,
    Chunked = 1,
    Compress = 2,
    Deflate = 3,
    Gzip = 4,
    Identity = 5,
    // How an HTTP message body is delimited (BufferSegment); the second name of each pair is the
    // one HttpRequestProcessor uses.
    ContentLength = 6,
    InvalidLength = 7,
    InvalidContentLength = InvalidLength,
    Ambiguous = 8,
    Conflict = Ambiguous,
    Unsupported = 9,
    InvalidTransferEncoding = Unsupported,
}

internal enum ConnectionHeaderKind : int
{
    None = 0,
    NotSpecified = None,
    KeepAlive = 1,
    Close = 2,
    Upgrade = 3,
}

/// <summary>
/// The ResponseChannel states reuse 0 to 2: Open equals Disconnected, Closing and Upgraded equal
/// Connecting, and Closed equals Connected. A value of 2 reads as both Connected and Closed, and
/// only Faulted (3) is distinct.
/// </summary>
internal enum ConnectionState : int
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    // States of an HTTP request/response pairing (ResponseChannel), which starts Open; a graceful
    // close (the channel went on tunneling) leaves it Closing, which the other side reads as
    // Upgraded.
    Open = 0,
    Closing = 1,
    Upgraded = Closing,
    Closed = 2,
    Faulted = 3,
}

internal enum StreamDirection : int
{
    None = 0,
    Inbound = 1,
    Outbound = 2,
}

internal enum PayloadMode : int
{
    Text = 0,
    Binary = 1,
}

[Flags]
internal enum ComponentFeatures : int
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
    Bit11 = 2048,
    Bit12 = 4096,
    Bit13 = 8192,
    Bit14 = 16384,
    Bit16 = 65536,
    Bit17 = 131072,
    Bit18 = 262144,
    Bit19 = 524288,
    Bit20 = 1048576,
    Bit21 = 2097152,
    Bit22 = 4194304,
    Bit23 = 8388608,
    Bit25 = 33554432,
    Bit26 = 67108864,
}

internal enum CredentialInfo : int
{
    Password = 0,
    Certificate = 1,
}

internal enum ComponentContext : int
{
    None = 0,
    Client = 1,
    Server = 2,
}

/// <summary>
/// ProtocolKind has no [Flags] attribute. Its members are single bits and CombinationA,
/// CombinationB and All are unions of bits, but ToString of a combination that is not a declared
/// member prints the number, not a list of names.
/// </summary>
internal enum ProtocolKind : int
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
    Bit11 = 2048,
    Bit12 = 4096,
    Bit13 = 8192,
    Bit14 = 16384,
    Bit15 = 32768,
    Bit16 = 65536,
    Bit17 = 131072,
    CombinationA = 15728816,
    CombinationB = 251658296,
    /// <summary>
    /// All is int.MaxValue, with bits 0 to 30 set and the sign bit clear, so it also covers bits
    /// that no member names.
    /// </summary>
    All = 2147483647,
}

internal enum Confirmation : int
{
    No = 0,
    Yes = 1,
}

/// <summary>
/// wpo, wpn and wpm are further names of Unknown (support depends on the platform), Supported and
/// NotSupported.
/// </summary>
internal enum AlgorithmSupportResult : int
{
    Unknown = 0,
    Supported = 1,
    NotSupported = 2,
    NotRawSharedSecretTruncateSupported = 3,
    wpo = 0,
    wpn = 1,
    wpm = 2,
}

internal enum SocketErrorKind : int
{
    None = 0,
    Closed = 1,
    Reset = 2,
    TimedOut = 5,
}

internal enum ByteKind : byte
{
    None = 0,
    Single = 1,
    Multiple = 2,
    Shared = 3,
    Borrowed = 4,
    Exclusive = 5,
    Owned = 6,
}

/// <summary>
/// fpy, fpz and fqa are further names of Null, False and True (0, 1, 2). The zero default is Null,
/// not False.
/// </summary>
internal enum ValueKind : byte
{
    Null = 0,
    False = 1,
    True = 2,
    fpy = 0,
    fpz = 1,
    fqa = 2,
}

public enum ErrorSeverity : int
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// The bit values equal those of .NET's X509KeyUsageFlags, with DigitalSignature2 at
/// DigitalSignature's 128, so a cast between the two keeps each usage. KeyUsageBits repeats the
/// same set as an internal type.
/// </summary>
[Flags]
public enum CertificateUsageFlags : int
{
    DigitalSignature2 = 128,
    NonRepudiation = 64,
    KeyEncipherment = 32,
    DataEncipherment = 16,
    KeyAgreement = 8,
    KeyCertSign = 4,
    CrlSign = 2,
    EncipherOnly = 1,
    DecipherOnly = 32768,
}

/// <summary>
/// The extended key usage bits stay at or below 32768, and the storage options start at 0x100000.
/// Both groups fit in one value and can be separated by masking; for example, ServerAuthentication
/// | Exportable is 0x100001.
/// </summary>
[Flags]
public enum KeyUsageFlags : int
{
    ServerAuthentication = 1,
    ClientAuthentication = 2,
    CodeSigning = 32,
    TimeStamping = 4096,
    OcspSigning = 32768,
    SmartCardLogon = 512,
    EncryptingFileSystem = 256,
    // Private key storage options used when loading certificates with keys.
    Exportable = 0x100000,
    Persist = 0x200000,
    PreferCng = 0x400000,
    Tls13 = 0x800000,
}

/// <summary>
/// Cert and Pfx continue the numbering after Sha384, so one value holds either a hash algorithm (1
/// to 3) or a file format (4 or 5), and 0 names neither.
/// </summary>
public enum HashKind : int
{
    Sha1 = 1,
    Sha256 = 2,
    Sha384 = 3,
    // Certificate file formats: DER certificate and PKCS#12 with the private key.
    Cert = 4,
    Pfx = 5,
}

/// <summary>
/// None is -1, which leaves 0 for Default. Native passes false to Obsolete, so code that still
/// names it compiles with a warning rather than an error. Machine is 3 even though it is declared
/// last.
/// </summary>
public enum ChainEngineMode : int
{
    Default = 0,
    Internal = 1,
    [Obsolete("CertificateChainEngine.Native has been deprecated. Please use Rebex.Common.Native assembly instead.", false)]
    Native = 2,
    None = -1,
    /// <summary>
    /// The platform's own chain engine.
    /// </summary>
    Machine = 3,
}

/// <summary>
/// All is 31, the union 1+2+4+8+16 of Default2, Read, Write, Execute and Delete, so (value &amp;
/// All) == All holds only when all five bits are set.
/// </summary>
[Flags]
public enum AccessFlags : long
{
    None = 0L,
    Default2 = 1L,
    Read = 2L,
    Write = 4L,
    Execute = 8L,
    Delete = 16L,
    All = 31L,
}

[Flags]
public enum ReservedOptions : long
{
    None = 0L,
}

/// <summary>
/// None and Default share 0, so an unset state reads as Default.
/// </summary>
public enum ScheduleState : int
{
    None = 0,
    // The default certificate store ("My").
    Default = 0,
    Queued = 1,
    Scheduled = 2,
    Running = 3,
    Paused = 4,
    Resumed = 5,
    Completed = 6,
    Cancelled = 7,
    Failed = 8,
    Expired = 9,
}

public enum ConnectionState2 : int
{
    Closed = 0,
    Open = 1,
    ReadOnly = 2,
}

internal enum ContentKind : int
{
    Data = 0,
    Signed = 1,
    Enveloped = 2,
}

/// <summary>
/// LowMask (7) covers Bit0 to Bit2 and HighMask (3840 = 256+512+1024+2048) covers Bit8 to Bit11.
/// Under the validation names, LowMask selects IgnoreTimeNotValid, IgnoreCnNotMatch and
/// IgnoreWrongUsage, and HighMask selects SkipRevocationCheck with Bit9 to Bit11. Bit28, Bit28Alias
/// and ServerAuthentication are one value.
/// </summary>
[Flags]
public enum ExtensionFlags : int
{
    None = 0,
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    LowMask = 7,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
    Bit11 = 2048,
    HighMask = 3840,
    Bit15 = 32768,
    Bit14 = 16384,
    Bit28 = 268435456,
    Bit29 = 536870912,
    Bit30 = 1073741824,
    Bit27 = 134217728,
    Bit28Alias = 268435456,
    // Validation option names used by the chain validation callers.
    Default = None,
    IgnoreTimeNotValid = Bit0,
    IgnoreCnNotMatch = Bit1,
    IgnoreWrongUsage = Bit2,
    AllowUnknownCa = Bit3,
    AllowEndEntityAsCA = Bit4,
    SkipRevocationCheck = Bit8,
    ServerAuthentication = Bit28,
    ClientAuthentication = Bit29,
}

internal enum NegotiationState : int
{
    None = 0,
    Requested = 1,
    Accepted = 2,
}

/// <summary>
/// Unknown is -1, below None. 4 has no member, so Enum.IsDefined returns false for it.
/// </summary>
internal enum CompatibilityLevel : int
{
    Unknown = -1,
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Strict = 5,
    Maximum = 6,
}

public enum ClientRole : int
{
    None = 0,
    TlsUnique = 1,
    TlsServerEndPoint = 2,
}

/// <summary>
/// As a flags type, Strict and Lenient can be set together (3); nothing in the type rules that
/// combination out.
/// </summary>
[Flags]
internal enum VerificationOptions : int
{
    Strict = 1,
    Lenient = 2,
}

/// <summary>
/// Block16 is 16, and a default-initialized field is None (0), not Block16.
/// </summary>
internal enum BlockSizeKind : int
{
    Block16 = 16,
    None = 0,
}

[Flags]
internal enum FileAttributeFlags : int
{
    ReadOnly = 1,
    Hidden = 2,
    Directory = 16,
    Compressed = 2048,
    Virtual = 65536,
}

/// <summary>
/// Numbering starts at 1, so a default-initialized value (0) names no format.
/// </summary>
public enum PrivateKeyFormat2 : int
{
    Pkcs8 = 1,
    OpenSsh = 2,
    Putty = 3,
}

internal enum EndpointSide : int
{
    Client = 1,
    Server = 2,
}

public enum AlertDescription2 : int
{
    None = 0,
    Closed = 1,
    Failure = 2,
    Unexpected = 3,
    BadRecord = 4,
    Overflow = 5,
    Decompression = 6,
    Handshake = 8,
    BadCertificate = 9,
    Unsupported = 10,
}

public enum HandshakeStage : int
{
    Hello = 1,
    KeyExchange = 2,
    Authentication = 3,
    Finished = 4,
    /// <summary>
    /// An alert was sent or received (ChallengeInfo built from ChallengeData).
    /// </summary>
    kwt = 5,
}

[Flags]
public enum ProtocolOptions : long
{
    None = 0L,
    Option1 = 1L,
    Option2 = 2L,
    Option3 = 4L,
    Option4 = 8L,
    Option5 = 16L,
    Option6 = 32L,
    Option7 = 64L,
}

[Flags]
internal enum KeyUsageBits : int
{
    DigitalSignature = 128,
    NonRepudiation = 64,
    KeyEncipherment = 32,
    DataEncipherment = 16,
    KeyAgreement = 8,
    KeyCertSign = 4,
    CrlSign = 2,
    EncipherOnly = 1,
    DecipherOnly = 32768,
}

internal enum RevocationMode : int
{
    NoCheck = 0,
    Online = 1,
    Offline = 2,
}

internal enum CacheMode : int
{
    None = 0,
    Memory = 1,
    Persistent = 2,
}

/// <summary>
/// Unknown is -1 so that Valid can be 0, which makes a default-initialized result read as Valid.
/// </summary>
internal enum ValidationResult2 : int
{
    Unknown = -1,
    Valid = 0,
    Invalid = 1,
    Revoked = 2,
    Expired = 3,
}

[Flags]
internal enum DigestFailureFlags : long
{
    MissingDigest = 1L,
    DigestMismatch = 2L,
    UnsupportedDigest = 4L,
    InvalidFormat = 8L,
}

/// <summary>
/// Each failure is its own bit, so several can be reported at once. DigestMismatch is 64 here but 2
/// in DigestFailureFlags, so the two types do not map onto each other by a cast.
/// </summary>
[Flags]
internal enum SignatureFailureFlags : long
{
    SignatureMismatch = 1L,
    CertificateNotFound = 2L,
    UnsupportedDigestAlgorithm = 4L,
    UnsupportedSignatureAlgorithm = 8L,
    MalformedSignature = 16L,
    MissingAttributes = 32L,
    DigestMismatch = 64L,
}

internal enum ValueKeys : int
{
    Undefined = 0,
    First = 1,
    Second = 2,
    Fourth = 4,
    Sixth = 6,
    Seventh = 7,
}

public enum PaddingMode : int
{
    None = 0,
    Pkcs1 = 1,
    Oaep = 2,
    Pss = 4,
}

/// <summary>
/// Values 0 to 5 follow the PKIStatus codes of time-stamp and certificate-management responses.
/// </summary>
internal enum PkiStatus : int
{
    Granted = 0,
    GrantedWithMods = 1,
    Rejection = 2,
    Waiting = 3,
    RevocationWarning = 4,
    RevocationNotification = 5,
}

internal enum HandshakePhase : int
{
    Initial = 0,
    ClientHello = 1,
    ServerHello = 2,
    KeyExchange = 3,
    Finished = 4,
}

internal enum RecordState : int
{
    None = 0,
    Decrypt = 1,
    Encrypt = 2,
}

/// <summary>
/// Pkcs1 and Oaep have the same values as in PaddingMode, so a cast between the two keeps them;
/// PaddingMode also has None and Pss.
/// </summary>
internal enum EncryptionPadding : int
{
    Pkcs1 = 1,
    Oaep = 2,
}

/// <summary>
/// None is -1 so that 0 cannot be mistaken for an unset value; NotApplicable and auj name the
/// same no-padding value.
/// </summary>
internal enum KeyExchangeStatus : int
{
    None = -1,
    NotApplicable = -1,
    auj = -1,
    Pkcs1 = 1,
    Pss2 = 2,
}

internal enum ProviderScope : int
{
    None = 0,
    User = 1,
    Machine = 2,
}

internal enum TransferDirection : int
{
    None = 0,
    Read = 1,
    Write = 2,
}

internal enum ProtocolVersion2 : int
{
    Tls10 = 1,
    Tls11 = 2,
    Tls12 = 3,
    Tls13 = 4,
}

internal enum SessionPhase : int
{
    Opening = 1,
    Active = 2,
    Closing = 3,
    Closed = 4,
}

internal enum KeyExchangeKind : int
{
    Rsa = 1,
    DiffieHellman = 2,
    EllipticCurve = 3,
    PreSharedKey = 4,
    Hybrid = 5,
}

internal enum BulkCipherKind : int
{
    Aes = 1,
    ChaCha20 = 2,
    TripleDes = 3,
    Rc4 = 4,
    Null = 5,
}

internal enum CipherSuiteId : int
{
    Suite1 = 1,
    Suite2 = 2,
    Suite3 = 3,
    Suite4 = 4,
    Suite5 = 5,
    Suite6 = 6,
    Suite7 = 7,
    Suite8 = 8,
    Suite9 = 9,
    Suite10 = 10,
    Suite11 = 11,
    Suite12 = 12,
    Suite13 = 13,
    Suite14 = 14,
    Suite15 = 15,
    Suite16 = 16,
    Suite17 = 17,
    Suite18 = 18,
}

internal enum ExtensionKind : int
{
    ServerName = 1,
    SupportedGroups = 2,
    SignatureAlgorithms = 4,
    ApplicationProtocol = 8,
    SessionTicket = 16,
    ExtendedMasterSecret = 32,
    Renegotiation = 64,
    KeyShare = 128,
}

internal enum NamedGroup : int
{
    Group1 = 1,
    Group2 = 2,
    Group3 = 3,
    Group4 = 4,
    Group5 = 5,
    Group6 = 6,
    Group7 = 7,
    Group8 = 8,
    Group9 = 9,
    Group10 = 10,
    Group11 = 11,
    Group12 = 12,
    Group13 = 13,
    Group14 = 14,
    Group15 = 15,
    Group16 = 16,
    Group17 = 17,
    Group18 = 18,
    Group19 = 19,
    Group20 = 20,
}

internal enum MessageKind : int
{
    Message1 = 1,
    Message2 = 2,
    Message3 = 3,
    Message4 = 4,
    Message5 = 5,
    Message6 = 6,
    Message7 = 7,
    Message8 = 8,
    Message9 = 9,
    Message10 = 10,
    Message11 = 11,
    Message12 = 12,
    Message13 = 13,
    Message14 = 14,
    Message15 = 15,
    Message16 = 16,
    Message17 = 17,
    Message18 = 18,
    Message19 = 19,
    Message20 = 20,
    Message21 = 21,
    Message22 = 22,
    Message23 = 23,
    Message24 = 24,
    Message25 = 25,
    Message26 = 26,
    Message27 = 27,
}

internal enum SignatureScheme : int
{
    Scheme2 = 2,
    Scheme3 = 3,
    Scheme5 = 5,
    Scheme6 = 6,
    Scheme18 = 18,
    Scheme25 = 25,
    Scheme29 = 29,
    Scheme30 = 30,
    Scheme32 = 32,
    Scheme39 = 39,
    Scheme80 = 80,
    Scheme87 = 87,
    Scheme110 = 110,
    Scheme112 = 112,
    Scheme123 = 123,
    Scheme145 = 145,
    Scheme183 = 183,
    Scheme206 = 206,
    Scheme267 = 267,
}

/// <summary>
/// None is 1, not 0, so a zero value is not None and names no method.
/// </summary>
internal enum CompressionMethod : int
{
    None = 1,
    Deflate = 2,
    Zlib = 3,
}

/// <summary>
/// Values 1 to 5 equal the System.IO.FileMode members of the same names.
/// </summary>
internal enum OpenMode : int
{
    CreateNew = 1,
    Create = 2,
    Open = 3,
    OpenOrCreate = 4,
    Truncate = 5,
}

/// <summary>
/// ReadWrite is Read | Write (3), the same values as System.IO.FileAccess.
/// </summary>
[Flags]
internal enum OpenOptions : int
{
    Read = 1,
    Write = 2,
    ReadWrite = 3,
}

/// <summary>
/// Values equal those of System.IO.SeekOrigin.
/// </summary>
internal enum FileSeekOrigin : int
{
    Begin = 0,
    Current = 1,
    End = 2,
}

internal enum EntryKind : int
{
    Unknown = 0,
    File = 1,
    Directory = 2,
    Symlink = 3,
}

/// <summary>
/// All is 1575, the sum 1+2+4+32+512+1024 of every other member.
/// </summary>
[Flags]
internal enum KeyUsage : int
{
    Read = 1,
    Write = 2,
    Create = 4,
    Delete = 32,
    Rename = 512,
    List = 1024,
    All = 1575,
}

/// <summary>
/// Default is 111 = 1+2+4+8+32+64, which is every member except LinkTarget (16).
/// </summary>
[Flags]
internal enum CertificateFlags : int
{
    Size = 1,
    Flags = 2,
    Permissions = 4,
    Owner = 8,
    LinkTarget = 16,
    AccessTime = 32,
    ModifyTime = 64,
    Default = 111,
}

/// <summary>
/// This repeats StatusCode's 0 to 15 as a separate internal type, so values pass between the two
/// only by a cast.
/// </summary>
internal enum ErrorMessages2 : int
{
    Ok = 0,
    EndOfFile = 1,
    NoSuchFile = 2,
    PermissionDenied = 3,
    Failure = 4,
    BadMessage = 5,
    NoConnection = 6,
    ConnectionLost = 7,
    OperationUnsupported = 8,
    InvalidHandle = 9,
    NoSuchPath = 10,
    FileAlreadyExists = 11,
    WriteProtect = 12,
    NoMedia = 13,
    NoSpaceOnFileSystem = 14,
    QuotaExceeded = 15,
}

internal enum TransferState : int
{
    Idle = 0,
    Opening = 1,
    Reading = 2,
    Writing = 3,
    Closing = 4,
    Closed = 5,
}

internal enum ReadState : int
{
    Header = 0,
    Body = 1,
    Padding = 2,
    Done = 3,
}

internal enum PacketStage : int
{
    None = 0,
    Version = 1,
    KeyExchange = 2,
    NewKeys = 3,
    ServiceRequest = 4,
    Authentication = 5,
    Connected = 6,
    Disconnected = 7,
}

internal enum AuthenticationState : int
{
    None = 0,
    Partial = 1,
    Complete = 2,
}

/// <summary>
/// BigEndian is 0, the value of a default-initialized field.
/// </summary>
internal enum Endianness : int
{
    BigEndian = 0,
    LittleEndian = 1,
}

internal enum LineEnding : int
{
    Lf = 0,
    CrLf = 1,
}

internal enum OwnershipMode : int
{
    Borrowed = 0,
    Owned = 1,
}

[Flags]
internal enum ChannelCapabilities : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Seek = 4,
    All = 7,
}

/// <summary>
/// TwoBytes and ThreeBytes have the values 2 and 3; None is 0.
/// </summary>
internal enum LengthEncoding : int
{
    None = 0,
    TwoBytes = 2,
    ThreeBytes = 3,
}

internal enum PeerKind : int
{
    Client = 1,
    Server = 2,
}

[Flags]
internal enum SessionFlags : int
{
    Inbound = 1,
    Outbound = 2,
    Both = 3,
}

/// <summary>
/// All is -1, with every bit set, including bits no member names. Connections starts at 2, so bit 0
/// has no name.
/// </summary>
[Flags]
internal enum TraceFlags : int
{
    None = 0,
    Connections = 2,
    Handshake = 4,
    Data = 8,
    All = -1,
}
