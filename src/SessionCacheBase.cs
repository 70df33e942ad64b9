/// <summary>
/// A session cache that can be configured for the TLS 1.3 server (a SessionCacheProxy or a
/// CachedSession).
/// </summary>
internal interface SessionCacheBase
{
}
