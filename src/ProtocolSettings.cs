/*
 * Exposes the local and remote endpoints of the transport given at construction, reading them from
 * it on each access rather than caching them.
 */
using System.Net;

#pragma warning disable SA1600 // Elements should be documented, as the documentation is waste of space for internal classes.

public class ProtocolSettings
{
	private readonly ITransport2 transport;

	public EndPoint LocalEndPoint => transport.LocalEndPoint;
	public EndPoint RemoteEndPoint => transport.RemoteEndPoint;

	public ProtocolSettings(ITransport2 transport)
	{
		this.transport = transport;
	}
}
