using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using YamlDotNet.Core;



/// <summary>
/// YAML error formatting utility methods.
/// </summary>
internal static class YamlErrorFormatter
{
	/// <summary>
	/// Composes a source code snippet pointing at the error location, similar to C# compiler output.
	/// </summary>
	/// <param name="exception">Source exception.</param>
	/// <param name="source">Whole source code.</param>
	public static string FormatContext( this YamlException exception, string source )
	{
		IList<string> a = SplitLines( source );

		// Shows up to two lines before the error line, clamped at line 1; lines are 1-based.
		int b = Math.Max( exception.Start.Line - 3, 1 );
		// The caret starts at the start column only for single-line errors; multi-line spans
		// underline from column 1.
		int c = exception.Start.Line == exception.End.Line ? exception.Start.Column : 1;
		// Shows up to two lines after the end line, clamped to the source length.
		int d = Math.Min( exception.End.Line + 2, a.Count );
		var e = new StringBuilder();
		e.AppendLine();
		for ( int f = b; f <= d; f++ )
		{
			StringBuilder g = e;
			g.AppendLine( $"{f,4}: {a[ f - 1 ]}" );
			// The padding of 6 matches the "{f,4}: " prefix, so an error at columns 5..7 gets 10
			// spaces and three carets.
			if ( f == exception.End.Line ) e.AppendLine( "".PadLeft( 4 + 2 + ( c - 1 ), ' ' ) + "".PadLeft( exception.End.Column - c + 1, '^' ) );
		}

		return e.ToString();
	}


	/// <summary>
	/// Splits the text into lines.
	/// </summary>
	private static IList<string> SplitLines( string text )
	{
		var a = new List<string>();

		using ( var b = new StringReader( text ) )
		{
			string? c;
			while ( ( c = b.ReadLine() ) != null ) a.Add( c );
		}

		return a.AsReadOnly();
	}
}
