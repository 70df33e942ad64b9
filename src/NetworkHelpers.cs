/*
 * Supplies socket-level helpers for request contexts, name resolution, endpoints, timeout
 * detection and TLS upgrades. UpgradeConnection first asks CreateSecureStream to wrap the
 * transport's raw socket through the session cache's stream factory. It negotiates a TlsSocket
 * itself only when no factory is set. ResolveHost returns a literal IPv4 or IPv6 address without a
 * lookup. Otherwise it resolves the name, puts IPv4 addresses ahead of IPv6 ones, and wraps any
 * failure in a ProxySocketException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Rebex.Net.Server;

internal static class NetworkHelpers
{
	public static ContextBase PrepareContext(ContextBase context, ILogger2 logger)
	{
		if (context == null)
		{
			var newContext = new RequestContext();
			newContext.Logger = logger;
			return newContext;
		}

		if (context is RequestContext requestContext)
		{
			// A RequestContext is cloned, so the caller's instance keeps its own logger. Other
			// context types are returned unchanged, without the logger.
			requestContext = requestContext.Clone();
			requestContext.Logger = logger;
			return requestContext;
		}

		return context;
	}

	/// <summary>
	/// Async sockets answer through Accept. Any other transport maps to Connected or Disconnected
	/// by IsConnected.
	/// </summary>
	public static IAcceptedSocket GetTransportKind(ITransport2 transport)
	{
		if (transport is IAsyncSocket asyncSocket)
			return asyncSocket.Accept();

		if (transport.IsConnected)
			return IAcceptedSocket.Connected;

		return IAcceptedSocket.Disconnected;
	}

	/// <summary>
	/// Extracts IP address from endpoint.
	/// Works only with <see cref="IPEndPoint"/>.
	/// </summary>
	public static IPAddress? GetEndPointAddress(EndPoint ep)
	{
		if (ep is IPEndPoint ipAddr)
			return ipAddr.Address;

		return null;
	}

	/// <summary>
	/// Two passes put every IPv4 address before every IPv6 one, keeping each family's order from
	/// the entry. Other address families are dropped.
	/// </summary>
	private static IList<IPAddress> GetAddresses(IPHostEntry entry)
	{
		var addrs = new List<IPAddress>();
		for (var i = 0; i < entry.AddressList.Length; i++)
		{
			var ip = entry.AddressList[i];
			if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				addrs.Add(ip);
			}
		}

		for (var i = 0; i < entry.AddressList.Length; i++)
		{
			var ip = entry.AddressList[i];
			if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
			{
				addrs.Add(ip);
			}
		}

		return addrs;
	}

	public static IList<IPAddress> ResolveHost(string host, int port)
	{
		var ipEndPoint = NetResolver.ParseEndPoint(host, port);
		if (ipEndPoint != null)
		{
			// Is normal IP address (v4 or v6).
			return new[] { ipEndPoint.Address };
		}

		// Is DNS label - try to resolve address(es).
		try
		{
			var entry = NetResolver.GetHostEntry(host);
			var addresses = GetAddresses(entry);
			// An entry with no IPv4 or IPv6 address counts as HostNotFound, which the catch below
			// wraps like any other resolution failure.
			if (addresses.Count == 0)
				throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);

			return addresses;
		}
		catch (Exception e)
		{
			throw new Rebex.Net.ProxySocketException("Unable to resolve host name: " + e.Message, ErrorCodes.UnableToResolveHostName, e);
		}
	}

	/// <summary>
	/// Gets host name from endpoint.
	/// </summary>
	public static string? GetEndPointHost(EndPoint endpoint)
	{
		switch (endpoint)
		{
			case IPEndPoint ipEndpoint:
				if (ipEndpoint.Address == null)
					return null;
				return ipEndpoint.Address.ToString();
			case DnsEndPoint dnsEndpoint:
				return dnsEndpoint.Host;
			default:
				return null;
		}
	}

	public static bool IsTimeoutError(Exception exception)
	{
		var ex = exception;
		// Walks the InnerException chain, so a timeout nested several levels deep still counts.
		// For example, a SocketException with code 10060 inside another exception returns true.
		while (ex != null)
		{
			if (ex is TimeoutException) return true;
			if (ex is Rebex.Net.NetworkSessionException nse && nse.Category == ErrorCategory.Timeout) return true;
			if (ex is System.Net.Sockets.SocketException sockEx)
			{
				if (NetResolver.GetErrorCode(sockEx) == 10060) // WSAETIMEDOUT
					return true;
			}

			ex = ex.InnerException;
		}
		return false;
	}

	public static ITransport2 UpgradeConnection(ILogSink2 logger, SessionCache sessionCache, int timeout, ITransport2 transport, ConnectionTarget target)
	{
		logger.Write(Rebex.LogLevel.Debug, "Info", "Upgrading connection to {0}.", new object[] { target.GetName() });

		ITransport2? secureTransport = CreateSecureStream(logger, sessionCache, transport, target);
		if (secureTransport != null)
			return secureTransport;

		// Reached only when the session cache has no SecureStreamFactory.
		TlsSocket tlsSocket = TlsSocket.Create(transport, sessionCache.AllowSessionReuse);
		tlsSocket.SecurityParams = target;
		tlsSocket.Timeout = timeout;
		tlsSocket.TraceSettings = logger.TraceSettings;
		try
		{
			tlsSocket.NegotiateClient();
		}
		catch
		{
			// A failed handshake closes the TLS socket before the original exception is rethrown.
			tlsSocket.Close();
			throw;
		}

		logger.Write(Rebex.LogLevel.Debug, "Info", "Connection upgraded to {0}.", new object[] { Rebex.Net.TlsCipher.ToString(tlsSocket.Cipher.Protocol) });
		return tlsSocket;
	}

	public static ITransport2? CreateSecureStream(object sender, SessionCache sessionCache, ITransport2 transport, ConnectionTarget target)
	{
		Func<object, ConnectionTarget, Stream, Stream>? factory = sessionCache.SecureStreamFactory;
		if (factory == null)
			return null;

		var entryProvider = transport as IEntryProvider;
		// The factory needs the underlying socket, so a transport without one is an error here
		// rather than a fallback to TlsSocket.
		if (entryProvider == null || !entryProvider.Socket.HasValue)
			throw new InvalidOperationException("Unable to acquire transport stream.");

		// Passing true makes the stream own the socket, so disposing the stream closes it. Read
		// and write timeouts come from the transport.
		var networkStream = new System.Net.Sockets.NetworkStream(entryProvider.Socket.GetValue(), true)
		{
			ReadTimeout = transport.Timeout,
			WriteTimeout = transport.Timeout
		};

		Stream secureStream = factory(sender, target, networkStream);
		if (secureStream == null)
			throw new InvalidOperationException("Unable to acquire custom secure transport stream.");

		// Exposes the factory's stream as a transport that reports the original local and remote
		// endpoints.
		return new SocketChannelAdapter(new AsyncStreamWrapper(secureStream), transport.LocalEndPoint, transport.RemoteEndPoint);
	}
}
