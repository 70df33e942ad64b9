/*
 * Decides whether an address is allowed: it passes unless a Deny range contains it, and a denied
 * address passes if an Allow range also contains it.
 */
using System;
using System.Net;
using Rebex.TlsProxy.Config;
using System.Linq;

internal class IpFilter
{
	private readonly IPFilterSection filterConfig;

	public IpFilter( IPFilterSection config )
	{
		if ( config == null )
			throw new NullReferenceException( "config" );

		this.filterConfig = config;
	}

	public bool IsAddressAllowed( IPAddress ip )
	{
		if ( !filterConfig.Deny.Any( x => x.Contains( ip ) ) )
			return true;

		// Allow entries override Deny; a range of the other address family never contains the
		// address.
		if ( filterConfig.Allow.Any( x => x.Contains( ip ) ) )
			return true;

		return false;
	}
}
