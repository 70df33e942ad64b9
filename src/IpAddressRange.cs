using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;

using Rebex.TlsProxy.Config;

/// <summary>
/// A range of IPv4/IPv6 addresses.
/// </summary>
public class IpAddressRange
{
	[ DebuggerBrowsable( DebuggerBrowsableState.Never ) ]
	private readonly IPAddress begin;

	[ DebuggerBrowsable( DebuggerBrowsableState.Never ) ]
	private readonly IPAddress end;

	#region Construction

	/// <summary>
	/// When check is false the caller must already guarantee both addresses are non-null, of one
	/// family, and begin &lt;= end.
	/// </summary>
	private IpAddressRange( IPAddress begin, IPAddress end, bool check )
	{
		if ( check )
		{
			if ( begin == null )
				throw new ArgumentNullException( "begin" );
			if ( end == null )
				throw new ArgumentNullException( "end" );

			if ( IpAddressComparer.Compare( begin, end ) > 0 )
				throw new ArgumentException( "Begin address must be less than or equal to end address.", "begin" );
		}

		this.begin = begin;
		this.end = end;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="IpAddressRange"/> class.
	/// </summary>
	public IpAddressRange( IPAddress begin, IPAddress end )
		: this( begin, end, true )
	{
	}

	#endregion

	#region Properties

	/// <summary>
	/// Gets the begin address of the range.
	/// </summary>
	public IPAddress StartAddress
	{
		get { return begin; }
	}

	/// <summary>
	/// Gets the end address of the range.
	/// </summary>
	public IPAddress EndAddress
	{
		get { return end; }
	}

	#endregion

	#region Methods

	/// <summary>
	/// Returns true if the IP range includes the specified address.
	/// </summary>
	public bool Contains( IPAddress ip )
	{
		int? cmp;

		cmp = IpAddressComparer.TryCompare( StartAddress, ip );
		// Both bounds are inclusive. A null comparison, such as an address of the other family,
		// counts as not contained.
		if ( !cmp.HasValue || cmp.Value > 0 )
			return false;

		cmp = IpAddressComparer.TryCompare( ip, EndAddress );
		if ( !cmp.HasValue || cmp.Value > 0 )
			return false;

		return true;
	}

	/// <summary>
	/// Creates a string representation of the IP range.
	/// </summary>
	/// <returns>A <see cref="String"/> that represents the current <see cref="IpAddressRange"/>.</returns>
	public override string ToString()
	{
		// A single-address range prints as just that address, which matches the form Parse
		// accepts.
		if ( this.StartAddress.Equals( this.EndAddress ) )
			return StartAddress.ToString();
		return string.Concat( StartAddress, " - ", EndAddress );
	}

	#region Parsing

	/// <summary>
	/// Converts the value of a specified string to its <see cref="IpAddressRange"/> equivalent.
	/// </summary>
	/// <param name="s">A string containing a value to convert.</param>
	/// <exception cref="T:System.ArgumentNullException"><paramref name="s"/> is <see langword="null"/>.</exception>
	/// <exception cref="T:System.ArgumentException"><paramref name="s"/> cannot be converted.</exception>
	/// <returns>A <see cref="IpAddressRange"/> instance that is equivalent to the value in <paramref name="s"/>.</returns>
	public static IpAddressRange Parse( string s )
	{
		if ( !IpAddressRange.TryParseRange( s, out var value, out var message ) )
			throw new ArgumentException( message, nameof( s ) );

		return value;
	}

	/// <summary>
	/// Converts the value of a specified string to its
	/// <see cref="IpAddressRange"/> equivalent and returns a value that
	/// indicates whether the conversion succeeded.
	/// </summary>
	/// <param name="s">A string containing a value to convert.</param>
	/// <param name="range">
	/// When this methods returns, contains the <see cref="IpAddressRange"/> equivalent of the
	/// value contained in <paramref name="s"/>, if the conversion
	/// succeeded, or null if the conversion failed. The conversion
	/// fails if the <paramref name="s"/> parameter is not of the
	/// correct format. This parameter is passed uninitialized.
	/// </param>
	/// <returns>
	/// <c>true</c> if <paramref name="s"/> was converted
	/// successfully; false otherwise.</returns>
	public static bool TryParse( string s, [ NotNullWhen( true ) ] out IpAddressRange? range )
	{
		return IpAddressRange.TryParseRange( s, out range, out _ );
	}

	// parse IP range
	public static bool TryParseRange( string s, [ NotNullWhen( true ) ] out IpAddressRange? range, [ NotNullWhen( false ) ] out string? message )
	{
		if ( s == null )
			throw new ArgumentNullException( nameof( s ) );

		s = s.Trim();
		// Blank input returns false; only null input throws.
		if ( s.Trim() == "" )
		{
			range = null;
			message = "Value cannot be empty.";
			return false;
		}

		IPAddress? address;
		int delim;
		bool success;

		// check if it's an address
		if ( IPAddress.TryParse( s, out address ) )
		{
			range = new IpAddressRange( address, address );
			message = null;
			return true;
		}

		// check if it's a range
		delim = s.IndexOfAny( new char[] { '-', '–' } );
		if ( delim >= 0 )
		{
			success = IpAddressRange.TryParse(
				s.Substring( 0, delim ),
				s.Substring( delim + 1, s.Length - ( delim + 1 ) ),
				out range,
				out message
			);
		}
		else
		{
			int slash = s.IndexOf( '/' );
			if ( slash >= 0 )
			{
				success = IpAddressRange.TryParseCidr(
					s.Substring( 0, slash ),
					s.Substring( slash + 1, s.Length - ( slash + 1 ) ),
					out range,
					out message
				);
			}
			else
			{
				range = null;
				message = "Invalid IP address range.";
				success = false;
			}
		}

		return success;
	}

	// parse IP address
	private static bool TryParse( string s, [ NotNullWhen( true ) ] out IPAddress? ip, [ NotNullWhen( false ) ] out string? message )
	{
		if ( s == null )
			throw new ArgumentNullException( nameof( s ) );

		s = s.Trim();

		if ( IPAddress.TryParse( s, out ip ) )
		{
			message = null;
			return true;
		}

		message = "Unable to parse IP address " + s + ".";
		return false;
	}

	// parse range
	// checks that both IP addresses are the same family
	// and that begin <= end
	private static bool TryParse( IPAddress begin, IPAddress end, [ NotNullWhen( false ) ] out string? message )
	{
		int? cmp;
		cmp = IpAddressComparer.TryCompare( begin, end );

		// A null comparison is reported as a mix of IPv4 and IPv6 addresses.
		if ( !cmp.HasValue )
		{
			message = "Invalid combination of IPv4/IPv6 addresses.";
			return false;
		}
		else if ( cmp.Value > 0 )
		{
			message = "Begin address must precede or be equal to end address.";
			return false;
		}
		else
		{
			message = null;
			return true;
		}
	}

	// calculates the first and last IP address of the range using ip/mask
	private static void CalculateIPRange( byte[] ip, int bits, out byte[] begin, out byte[] end )
	{
		int mod;

		// The mask must lie in 0..32 for IPv4 or 0..128 for IPv6, otherwise the byte indexing
		// above would run past the array.
		if ( bits < 0 || bits > ip.Length * 8 )
			throw new ArgumentException( "Invalid mask.", "bits" );

		begin = new byte[ip.Length];
		Array.Copy( ip, begin, ip.Length );

		end = new byte[ip.Length];
		Array.Copy( ip, end, ip.Length );

		mod = bits % 8;

		if ( mod > 0 )
		{
			begin[bits / 8] &= (byte) ( 0xFF00 >> mod );
			end[bits / 8] |= (byte) ( 0xFF >> mod );
		}

		for ( int i = bits / 8 + ( mod > 0 ? 1 : 0 ); i < ip.Length; i++ )
		{
			end[i] = 0xFF;
			begin[i] = 0;
		}
	}

	// parse range
	// format: ipaddr/mask
	private static bool TryParseCidr( string begin, string bits, [ NotNullWhen( true ) ] out IpAddressRange? range, [ NotNullWhen( false ) ] out string? message )
	{
		range = null;

		IPAddress? ip;
		if ( !TryParse( begin, out ip, out message ) )
			return false;

		if ( !int.TryParse( bits.Trim(), out var mask ) )
		{
			message = "Invalid CIDR mask " + bits + ".";
			return false;
		}

		byte[] ipBytes = ip.GetAddressBytes();

		// The limit follows the parsed family: 32 for IPv4 and 128 for IPv6.
		if ( mask > ipBytes.Length * 8 )
		{
			message = $"CIDR mask {mask} is too large for address {ip}.";
			return false;
		}

		var negative = mask < 0;
		if ( negative )
		{
			message = $"CIDR mask {mask} cannot be negative.";
			return false;
		}

		CalculateIPRange( ipBytes, mask, out byte[] rangeBegin, out byte[] rangeEnd );

		// Skips the constructor checks because begin is never above end after masking, and both
		// come from the same byte length, so the family matches.
		range = new IpAddressRange( new IPAddress( rangeBegin ), new IPAddress( rangeEnd ), false );
		return true;
	}

	// parse range
	// format: ipaddr1-ipaddr2
	private static bool TryParse( string begin, string end, [ NotNullWhen( true ) ] out IpAddressRange? range, [ NotNullWhen( false ) ] out string? message )
	{
		IPAddress? beginIP, endIP;

		range = null;

		if ( !TryParse( begin, out beginIP, out message ) )
			return false;
		if ( !TryParse( end, out endIP, out message ) )
			return false;
		if ( !TryParse( beginIP, endIP, out message ) )
			return false;

		// Both the order and the family were already checked in the TryParse call above, so the
		// constructor checks are skipped.
		range = new IpAddressRange( beginIP, endIP, false );
		return true;
	}

	#endregion

	#endregion
}
