using System;
using System.Threading.Tasks;
using Rebex.Net;

/// <summary>
/// Drives the handshake of a TLS channel session (DataflowHandshakeController); disposing it
/// shuts it down.
/// </summary>
internal interface ControllerBase : IAsyncDisposable
{
    Task HandshakeTask { get; }

    Task<Tls13Result<TlsVersion>> StartHandshakeAsync(ClientHelloMessage handshakeSettings);

    Task<StateId> GetHandshakeStateAsync();

    Task ProcessHandshakeMessageAsync(Tls13Result<IHandshakeState> message, IContext context);
}
