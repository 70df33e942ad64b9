using System.Text;



/// <summary>
/// Conversion of C# switch names to Rebex.CmdParse switch names.
/// </summary>
internal class OptionNameMapper : IStringMapper
{
	private readonly bool useDashes;
	private readonly StringBuilder buffer;

	/// <summary>
	/// Initializes a new instance of the <see cref="OptionNameMapper"/> class.
	/// </summary>
	public OptionNameMapper( bool camelCase )
	{
		this.useDashes = !camelCase;		// true = '--' prefix
		this.buffer = new StringBuilder();
	}


	/// <summary>
	/// Kind of the option name ("option"/"key").
	/// </summary>
	public string KeyLabel
	{
		get { return this.useDashes ? "option" : "key"; }
	}


	/// <summary>
	/// Converts the C# switch name to Rebex.CmdParse switch name.
	/// </summary>
	public string GetOptionName( string name )
	{
		// These names carry acronyms or underscores that the generic conversion would split
		// wrongly, so they are mapped explicitly.
		switch ( name )
		{
			case "DHKeySize"		: return this.useDashes ? "--dh-key-size" : "dhKeySize";
			case "Http_X_Real_Ip"	: return this.useDashes ? "--http-x-real-ip" : "httpXRealIp";
			case "Http_X_Forwarded_For"	: return this.useDashes ? "--http-x-forwarded-for" : "httpXForwardedFor";
			case "Http_X_Ssl_Cert"	: return this.useDashes ? "--http-x-ssl-cert" : "httpXSslCert";
		}

		return this.useDashes ? this.ToKebabCase( name ) : this.ToCamelCase( name );
	}


	/// <summary>
	/// Converts PascalCase to '--' prefixed kebab-case.
	/// </summary>
	private string ToKebabCase( string name )
	{
		// The buffer is reused across calls, so this mapper is not safe for concurrent use;
		// clearing it first keeps earlier names out.
		this.buffer.Length = 0;
		this.buffer.Append( "--" );

		for ( int a = 0; a < name.Length; a++ )
		{
			// Every uppercase letter starts a new segment, so "MaxConnections" becomes
			// "--max-connections", but "DHKeySize" would become "--d-h-key-size", hence the
			// explicit case above.
			if ( char.IsUpper( name, a ) )
			{
				if ( a > 0 ) this.buffer.Append( '-' );
				this.buffer.Append( name[ a ].ToString().ToLowerInvariant() );
			}
			else
			{
				this.buffer.Append( name[ a ] );
			}
		}

		return this.buffer.ToString();
	}


	/// <summary>
	/// Converts PascalCase to camelCase.
	/// </summary>
	private string ToCamelCase( string name )
	{
		// Throws on an empty name because index 0 is read unconditionally.
		return ( char.ToLowerInvariant( name[ 0 ] ) + name.Substring( 1 ) );
	}
}
