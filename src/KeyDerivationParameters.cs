using Rebex.Security.Cryptography;

/// <summary>
/// Parameters for Key Derivation Function (KDF)
/// </summary>
public class KeyDerivationParameters
{
    /// <summary>
    /// These internal buffers and the output length cannot be set from outside the assembly.
    /// </summary>
    internal byte[] outputBuffer;
    internal byte[] workBuffer;
    internal int outputLength;

    /// <summary>
    /// Name of the derivation function: "HASH", "HMAC", "TLS_PRF" or "TRUNCATE". KdfName,
    /// KeyDerivationFunction and MacAlgorithm are further names of it.
    /// </summary>
    public string Algorithm { get; set; }

    public string KdfName { get => Algorithm; set => Algorithm = value; }

    public string KeyDerivationFunction { get => Algorithm; set => Algorithm = value; }

    public string MacAlgorithm { get => Algorithm; set => Algorithm = value; }

    /// <summary>
    /// TLS PRF label; TlsLabel is a further name of it.
    /// </summary>
    public byte[] Label { get; set; }

    public byte[] TlsLabel { get => Label; set => Label = value; }

    /// <summary>
    /// TLS PRF seed; TlsSeed is a further name of it.
    /// </summary>
    public byte[] Seed { get; set; }

    public byte[] TlsSeed { get => Seed; set => Seed = value; }

    /// <summary>
    /// TLS protocol version of the PRF (0x0303 for TLS 1.2); TlsVersion is a further name of it.
    /// </summary>
    public int ProtocolVersion { get; set; }

    public int TlsVersion { get => ProtocolVersion; set => ProtocolVersion = value; }

    public int TlsProtocol { get => ProtocolVersion; set => ProtocolVersion = value; }

    /// <summary>
    /// Bytes hashed before and after the shared secret by "HASH" and "HMAC".
    /// </summary>
    public byte[] SecretPrepend { get; set; }

    public byte[] SecretAppend { get; set; }

    /// <summary>
    /// The HMAC key, which in TLS 1.3 is the previous secret of the key schedule; HmacKey and
    /// PreviousSecret are further names of it.
    /// </summary>
    public byte[] HmacKey { get => Salt; set => Salt = value; }

    public byte[] PreviousSecret { get => Salt; set => Salt = value; }

    /// <summary>
    /// Hash algorithm
    /// </summary>
    public HashingAlgorithmId HashAlgorithm { get; set; }

    public byte[] Salt { get; set; }

    public byte[] Context { get; set; }

    public byte[] Secret { get; set; }
}
