/*
 * Declares the contracts the code programs against: tunnel and connection setup for the TLS proxy,
 * loggers at two levels of detail plus a filter and sink, and buffer allocators and segment
 * readers. It also covers task-completion helpers and the cryptographic pieces: hashes, block and
 * authenticated ciphers, signatures, key agreement, and key import and export. A binary reader and
 * a socket-like stream complete the set. These types fix only method shapes, so callers can rely
 * on the signatures alone, such as which calls are synchronous and which return a Task.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.TlsProxy;

public interface IStringMapper
{
    string GetOptionName(string name);
}

/// <summary>
/// IRecordWriter and IRecordSender declare the same Initialize signature, so one public method on a
/// class that implements both satisfies each interface.
/// </summary>
internal interface IRecordWriter
{
    void Initialize(ResponseChannel channel, ProxyEndpoint2 endpoint);
}

internal interface IRecordSender
{
    void Initialize(ResponseChannel channel, ProxyEndpoint2 endpoint);
}

/// <summary>
/// This extends ITransport with the negotiated cipher and a CertificateChain exposed under the name
/// Options.
/// </summary>
internal interface ITunnelStatus : ITransport
{
    Rebex.Net.TlsCipher Cipher { get; }

    CertificateChain Options { get; }
}

internal interface IStreamReader
{
    Task<int> ReadAsync(ArraySegment<byte> buffer);
}

internal interface ITunnelSession
{
    TunnelLogger Log { get; set; }

    AuditLog State { get; set; }
}

internal interface ILogSink
{
    bool IsEnabled(LogLevel level);

    void Write(LogLevel level, string message);
}

internal interface ITunnelProvider
{
    List<Rebex.TlsProxy.Core.Tunnel> GetTunnels();
}

internal interface IConnectionFactory
{
    ITransport CreateInboundTunnel(Socket socket, Rebex.TlsProxy.Protocol protocol, ILogger2 logger, AuditLog auditLog);

    ITransport CreateOutboundTunnel(Rebex.TlsProxy.Protocol protocol, ILogger2 logger, AuditLog auditLog);

    void SetTimeout(int timeout);

    /// <summary>
    /// The result is a Task whose value contains a further Task. Awaiting the outer one yields a
    /// string, an endpoint and that inner task, which completes separately and must itself be
    /// awaited to observe its end or exception.
    /// </summary>
    Task<(string, ProxyEndpoint2, Task)> StartInboundAsync(TunnelGroup group, ProxyRunState state);

    Task StartOutboundAsync(ProxyEndpoint2 endpoint, string name, ProxyRunState state);
}

internal interface ILogFilter
{
    bool ShouldLog(LogLevel level, string source);
}

/// <summary>
/// Level is settable, and each Write carries the source type, a thread number and an area. The
/// second overload also passes count bytes of data starting at offset.
/// </summary>
public interface ILogger2
{
    LogLevel Level { get; set; }

    void Write(LogLevel level, Type source, int thread, string area, string message);

    void Write(LogLevel level, Type source, int thread, string area, string message, byte[] data, int offset, int count);
}

internal interface ILoggerProvider
{
    ILogger2 Logger { get; }
}

/// <summary>
/// IScopedLogger has the same two writes without source type and thread, and its Level can only be
/// read.
/// </summary>
internal interface IScopedLogger
{
    LogLevel Level { get; }

    void Write(LogLevel level, string area, string message);

    void Write(LogLevel level, string area, string message, byte[] data, int offset, int count);
}

internal interface IObjectResolver
{
    T As<T>() where T : class;
}

internal interface IBufferConsumer<T>
{
    void ReadSegments(Action<ArraySegment<T>> action);
}

/// <summary>
/// ReadSegmentsAsync passes the given state object back with every segment, so the callback can
/// work without capturing variables; the synchronous ReadSegments comes from IBufferConsumer.
/// </summary>
internal interface IBufferDispatcher<T> : IBufferConsumer<T>
{
    Task ReadSegmentsAsync(Func<ArraySegment<T>, object, Task> callback, object state);
}

internal interface IPropertyBag
{
    object GetProperty(string name);

    void SetProperty(string name, object value);
}

internal interface IIndexedCollection<T>
{
    T this[int index] { get; }

    int Count { get; }
}

/// <summary>
/// IAllocator and IArrayAllocator pair Rent with Return, on ArrayStorage and BlockHandle
/// respectively; each Return parameter has the type its Rent returned.
/// </summary>
internal interface IAllocator<T>
{
    ArrayStorage<T> Rent(int size);

    void Return(ArrayStorage<T> storage);
}

internal interface IArrayAllocator<T>
{
    BlockHandle<T> Rent(int size);

    void Return(BlockHandle<T> handle);
}

/// <summary>
/// Each method names the TaskCompletionSource it acts on, so one implementation can serve many
/// sources. The Try forms return a bool, and the others return nothing.
/// </summary>
internal interface ICompletionSource<T>
{
    bool TryComplete(T result, TaskCompletionSource<T> source);

    void Complete(T result, TaskCompletionSource<T> source);

    bool TryFailMany(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);

    bool TryFail(Exception exception, TaskCompletionSource<T> source);

    void FailMany(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);

    void Fail(Exception exception, TaskCompletionSource<T> source);

    bool TryCancel(TaskCompletionSource<T> source);

    void Cancel(TaskCompletionSource<T> source);
}

/// <summary>
/// Items can be looked up either by SessionKey or by ClientRole, each with a lookup and a Contains
/// test.
/// </summary>
internal interface ISignatureCodec
{
    ISessionItem LookupItem(SessionKey key);

    bool ContainsItem(SessionKey key);

    ISessionItem LookupItem(ClientRole role);

    bool ContainsItem(ClientRole role);
}

/// <summary>
/// Process takes a slice of a buffer, so data can be hashed in pieces before GetHash is called.
/// </summary>
internal interface IHashAlgorithm : IDisposable
{
    int HashSize { get; }

    void Process(byte[] buffer, int offset, int count);

    byte[] GetHash();

    void Reset();
}

/// <summary>
/// The simple encryptor and decryptor take input, output, IV, associated data and tag as segments
/// in one call and return an int; on the decrypt side the method is named
/// TransformSegmentsAlternate.
/// </summary>
internal interface ISimpleDecryptor : IDisposable
{
    int TransformSegmentsAlternate(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> associatedData, ByteSegment<byte> tag);
}

internal interface ISimpleEncryptor : IDisposable
{
    int TransformSegments(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> associatedData, ByteSegment<byte> tag);
}

/// <summary>
/// Unlike the simple forms, IV and associated data arrive through setter calls rather than as
/// transform arguments. IEncryptor adds ReadOutput, and IDecryptor adds SetAuthTag for a slice
/// holding the tag.
/// </summary>
internal interface ICipherTransform : IDisposable
{
    int InputBlockSize { get; }

    void SetIV(byte[] iv);

    void SetAssociatedData(byte[] data);

    int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
}

internal interface IEncryptor : ICipherTransform, IDisposable
{
    int ReadOutput(byte[] buffer, int offset);
}

internal interface IDecryptor : ICipherTransform, IDisposable
{
    void SetAuthTag(byte[] buffer, int offset, int count);
}

/// <summary>
/// Each factory method takes the raw key bytes and CipherParameters, and returns one of the four
/// cipher shapes.
/// </summary>
internal interface ICipherFactory
{
    IEncryptor CreateEncryptor(byte[] rgbKey, CipherParameters parameters);

    IDecryptor CreateDecryptor(byte[] rgbKey, CipherParameters parameters);

    ISimpleEncryptor CreateSimpleEncryptor(byte[] rgbKey, CipherParameters parameters);

    ISimpleDecryptor CreateSimpleDecryptor(byte[] rgbKey, CipherParameters parameters);
}

internal interface ISignatureFormatter
{
    Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier SignatureAlgorithmIdentifier { get; }

    byte[] Sign(byte[] data);
}

public interface ICertificateValidator
{
    CertificateChain Validate(ValidationRequest request, CertificateSource source);
}

/// <summary>
/// EncryptBlock and DecryptBlock take separate offsets into the input and output arrays for one
/// block of BlockSize.
/// </summary>
internal interface ICipherMode
{
    int BlockSize { get; }

    void EncryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);

    void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);
}

internal interface IKeyStoreProvider
{
    AsymmetricPrivateKey ReadPrivateKey(PacketWriter writer, string password);

    PrivateKeyEntry CreateKeyEntry(AsymmetricPrivateKey key);
}

/// <summary>
/// IAsymmetricCipher and ISignatureProvider each have an IsSupported check that takes the same
/// parameter object as their operations, so a caller can test padding or signing parameters before
/// calling.
/// </summary>
internal interface IAsymmetricCipher
{
    bool IsSupported(PaddingInfo paddingInfo);

    byte[] Decrypt(byte[] rgb, PaddingInfo paddingInfo);

    byte[] Encrypt(byte[] rgb, PaddingInfo paddingInfo);
}

internal interface ISignatureProvider
{
    bool IsSupported(SignVerifyParameters signVerifyParameters);

    byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters);

    bool VerifyHash(byte[] hash, byte[] signature, SignVerifyParameters signVerifyParameters);
}

internal interface IMessageSigner
{
    byte[] SignMessage(byte[] message, Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm);

    bool VerifyMessage(byte[] message, Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm, byte[] signature);
}

/// <summary>
/// IKeyAgreementFactory returns a KeyMaterialDeriver for the peer's raw public key, while
/// ISharedSecretProvider returns secret bytes directly.
/// </summary>
internal interface IKeyAgreementFactory
{
    KeyMaterialDeriver GetKeyMaterialDeriver(byte[] otherRawPublicKey);
}

internal interface ISharedSecretProvider
{
    byte[] TryGetSharedSecret(byte[] otherRawPublicKey);
}

internal interface IKeyProvider
{
    System.Security.Cryptography.CspParameters GetProviderInfo();

    PublicKeyInfo GetPublicKey();

    AsymmetricPrivateKey GetPrivateKey(bool silent);
}

internal interface IRawKeyProvider
{
    byte[] GetRawPublicKey();
}

internal interface IFipsPolicy
{
    bool HasNonFipsHashAlgorithms { get; }
}

internal interface ICertificateCodec
{
    AsymmetricPrivateKey ParseKeyBlob(byte[] data);

    byte[] ExportPrivateKeyBlob(AsymmetricPrivateKey key);
}

internal interface IPublicKeyCodec
{
    PublicKeyInfo ImportPublicKey(byte[] data);

    byte[] ExportPublicKeyBlob(PublicKeyInfo key);
}

/// <summary>
/// Poll takes microseconds, the unit Socket.Poll also uses; Receive and Send take a slice of an
/// array and return an int.
/// </summary>
internal interface IConnectionStream
{
    int Timeout { get; set; }

    bool Poll(int microseconds);

    int Receive(byte[] buffer, int offset, int count);

    int Send(byte[] buffer, int offset, int count);

    void Close();
}

internal interface IAsyncReader : IBufferedChannel, IDisposable, IAsyncDisposable
{
    Task<int> ReadAsync(ArraySegment<byte> buffer);
}

/// <summary>
/// Both the reader and the writer can be disposed synchronously and asynchronously;
/// IAsyncReadWriter declares no read of its own.
/// </summary>
internal interface IAsyncReadWriter : IBufferedChannel, IDisposable, IAsyncDisposable
{
    Task<int> WriteAsync(ArraySegment<byte> buffer);

    Task FlushAsync();
}

/// <summary>
/// Several reads come in a byte[] form and a ByteSegment form, such as ReadBytes/ReadSegment,
/// ReadBlob/ReadBlobSegment and ReadMpint/ReadMpintSegment. Length and Position are int, so a
/// reader spans at most int.MaxValue bytes.
/// </summary>
internal interface IBinaryReader : IDisposable
{
    int Length { get; }

    int Position { get; set; }

    int rhe { get; }

    int rhf { get; set; }

    ByteSegment<byte> hre();

    void hql(int count);

    byte hqm();

    ushort hqx();

    uint hqv();

    byte[] hqo(int count);

    byte[] hqy();

    ByteSegment<byte> GetBuffer();

    ByteSegment<byte> ReadBinary(int count);

    void Skip(int count);

    byte ReadByte();

    void ReadBytes(byte[] buffer, int offset, int count);

    byte[] ReadBytes(int count);

    ByteSegment<byte> ReadSegment(int count);

    byte[] ReadToEnd();

    bool ReadBoolean();

    long ReadInt64();

    ulong ReadUInt64();

    int ReadInt32();

    uint ReadUInt32();

    short ReadInt16();

    ushort ReadUInt16();

    byte[] ReadBlob();

    string ReadString();

    string ReadUtf8String();

    string[] ReadNameList();

    byte[] ReadMpint();

    string ReadAsciiString();

    ByteSegment<byte> ReadBlobSegment();

    ByteSegment<byte> ReadMpintSegment();

    ByteSegment<byte> ReadSegmentInto(ByteSegment<byte> target);
}

/// <summary>
/// IRandomStream uses long for Length and for the GetByte position, unlike IBinaryReader's int.
/// </summary>
internal interface IRandomStream
{
    byte[] ToArray();

    void WriteTo(System.IO.Stream output);

    byte GetByte(long position);

    long Length { get; }
}

internal interface IStateMachine
{
    void WriteTo(PacketWriter writer);
}

/// <summary>
/// Values are read and written by name on a target object, with their type given as T.
/// </summary>
internal interface IEventBinder
{
    T GetValue<T>(object target, string name);

    void SetValue<T>(object target, string name, T value);
}
