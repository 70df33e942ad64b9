/// <summary>
/// Channel type whose constructor passes its arguments unchanged to TunnelChannel.
/// </summary>
internal class SmtpProxyLink : TunnelChannel
{
    public SmtpProxyLink(string hostname, TlsSocket endpoint, int timeout)
        : base(hostname, endpoint, timeout)
    { }
}
