using System;
using System.Net.Sockets;

/// <summary>
/// Provides the proxy settings.
/// </summary>
/// <remarks>
/// See <see cref="ProxySettings"/> for default settings.
/// </remarks>
internal interface IProxySettings
{
	/// <summary>
	/// Gets the global settings.
	/// </summary>
	public GlobalSettings Globals { get; }

	/// <summary>
	/// Creates the connection handler for the given tunnel provider.
	/// </summary>
	public IConnectionFactory BuildHandler(ITunnelProvider tunnelProvider);

	/// <summary>
	/// Default interface members fix these values; every setter throws NotSupportedException, so an
	/// implementer must override a member to change it.
	/// </summary>
	public bool IsEnabled { get => true; set => throw new NotSupportedException(); }

	/// <summary>
	/// A connection with no traffic for 30 seconds counts as idle.
	/// </summary>
	public TimeSpan IdleTimeout { get => TimeSpan.FromSeconds(30); set => throw new NotSupportedException(); }

	public TimeSpan HandshakeTimeout { get => TimeSpan.FromSeconds(5); set => throw new NotSupportedException(); }

	public TimeSpan ShutdownTimeout { get => TimeSpan.FromSeconds(5); set => throw new NotSupportedException(); }

	/// <summary>
	/// Both buffers are 64 KiB (65536 bytes).
	/// </summary>
	public int ReceiveBufferSize { get => 65536; set => throw new NotSupportedException(); }

	public int SendBufferSize { get => 65536; set => throw new NotSupportedException(); }

	/// <summary>
	/// Each call returns a new client socket; nothing is shared between connections.
	/// </summary>
	public TlsClientSocket CreateRecordBuffer() => new TlsClientSocket();

	/// <param name="connectedSocket">The connected socket.</param>
	public RequestTarget CreateConnection(Socket connectedSocket) => new RequestTarget(connectedSocket);
}
