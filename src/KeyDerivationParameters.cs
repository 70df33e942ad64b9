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

    public string Label { get; set; }

    /// <summary>
    /// Hash algorithm
    /// </summary>
    public HashingAlgorithmId HashAlgorithm { get; set; }

    public byte[] Salt { get; set; }

    public byte[] Context { get; set; }

    public byte[] Secret { get; set; }
}
