using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Text.RegularExpressions;



/// <summary>
/// Regular expression validation.
/// </summary>
[AttributeUsage( AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true )]
internal partial class RegexPatternAttribute : ValidationAttribute
{
	/// <summary>
	/// Set by a constructor taking pattern and options, to which the single-argument constructor
	/// delegates.
	/// </summary>
	private Regex regex;

	[DebuggerBrowsable( DebuggerBrowsableState.Never )]
	private string? label;

	/// <summary>
	/// Gets or sets the label of the pattern.
	/// </summary>
	public string? Label
	{ 
		get { return this.label; }
		set { this.label = value; }
	}



	/// <summary>
	/// Initializes a new instance of the <see cref="RegexPatternAttribute"/> class.
	/// Configures RegexOptions.IgnoreCase.
	/// </summary>
	/// <param name="pattern">Regular expression pattern.</param>
	public RegexPatternAttribute( string pattern ) :
		this( pattern, RegexOptions.IgnoreCase )
	{
	}


	/// <summary>
	/// Initializes a new instance of the <see cref="RegexPatternAttribute"/> class.
	/// </summary>
	/// <param name="pattern">Regular expression pattern.</param>
	/// <param name="options">Regular expression options.</param>
	public RegexPatternAttribute( string pattern, RegexOptions options )
	{
		this.regex = new Regex( pattern, options );
	}


	/// <summary>
	/// Determines whether the specified value matches the pattern of the regular expression.
	/// </summary>
	/// <param name="value">Value to validate.</param>
	/// <returns>true if the the specified value matches the pattern of the regular expression; otherwise, false.</returns>
	public override bool IsValid( object? value )
	{
		// A null value is treated as valid, so optional members pass.
		if( value == null )
			return true;
		return regex.IsMatch( value.ToString() ! );
	}


	/// <summary>
	/// Returns a string that represents the current object.
	/// </summary>
	/// <returns>A string that represents the current object.</returns>
	public override string ToString()
	{
		// Returns the pattern text, so messages can show the expected format.
		return regex.ToString();
	}
}
