internal struct Triplet
{
    public int First;
    public int Second;
    public int Third;
    public int Fourth;
}

/// <summary>
/// Finite-field Diffie-Hellman key: prime (blt), generator (blu), private value (blv) and public
/// value (blw), all big-endian.
/// </summary>
public struct KeyMaterial
{
    public byte[] blt;
    public byte[] blu;
    public byte[] blv;
    public byte[] blw;

    public byte[] Prime => blt;
}

internal struct KeyExchangeResult
{
    public string Algorithm;
    public byte[] SharedSecret;
    public byte[] ExchangeHash;
    public byte[] SessionId;
}

/// <summary>
/// IsDefault marks the provider picked when no name is given.
/// </summary>
internal struct ProviderInfo
{
    public string Name;
    public bool IsDefault;
}
