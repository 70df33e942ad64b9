internal struct Triplet
{
    public int First;
    public int Second;
    public int Third;
    public int Fourth;
}

/// <summary>
/// Holds each direction's key and IV apart; client and server must not be swapped.
/// </summary>
public struct KeyMaterial
{
    public byte[] ClientKey;
    public byte[] ServerKey;
    public byte[] ClientIV;
    public byte[] ServerIV;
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
