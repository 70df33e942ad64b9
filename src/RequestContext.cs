/// <summary>
/// A socket factory that carries the logger of one request: its sockets log there.
/// </summary>
internal class RequestContext : ContextBase
{
    public ILogger2 Logger { get; set; }

    public RequestContext Clone() => (RequestContext)MemberwiseClone();

    public ITransport2 CreateSocket() => new TlsSocket { TraceSettings = Logger };
}
