namespace Rebex.Net.Server
{
    /// <summary>
    /// Status of a proxy or network operation (ProxySocketException.Status). The first values follow
    /// System.Net.WebExceptionStatus.
    /// </summary>
    public enum ErrorCodes
    {
        Success = 0,
        NameResolutionFailure = 1,
        ConnectFailure = 2,
        SendFailure = 4,
        ProtocolError = 7,
        ConnectionClosed = 8,
        ServerProtocolViolation = 11,
        Timeout = 14,
        ProxyNameResolutionFailure = 15,
        UnknownError = 16,
        AsyncError = 100,
        AuthenticationFailed = 101,
        UnableToResolveHostName = 102,
    }
}
