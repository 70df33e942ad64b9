using System;
using System.Threading.Tasks;

/// <summary>
/// Drives the handshake of a TLS channel session.
/// </summary>
internal interface ControllerBase : IAsyncDisposable
{
    Task HandshakeTask { get; }

    Task<Tls13Result<TlsVersion>> HandshakeAsync(ClientHelloMessage clientHello);

    Task ShutdownAsync();

    Task<StateId> GetNegotiatedParametersAsync();

    Task ProcessAsync(Tls13Result<IHandshakeState> message, IContext context);
}
