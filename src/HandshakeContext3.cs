using System;

/// <summary>
/// Creates the states of the TLS 1.3 handshake state machine (see StateFactory).
/// </summary>
internal interface HandshakeContext3 : IDisposable
{
	Certificate2 CreateClientState(int limit, ProviderSet providers, IScopedLogger log);

	Certificate2 CreateServerState(int limit, ProviderSet providers, IScopedLogger log);

	Certificate2 CreateNextState(Certificate2 previous, StateId id);

	Certificate2 CreateNextState(Certificate2 previous, StateId id, ProviderSet providers);
}
