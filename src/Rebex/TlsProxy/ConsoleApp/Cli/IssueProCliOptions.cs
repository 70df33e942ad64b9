namespace Rebex.TlsProxy.ConsoleApp.Cli;

using System;
using System.Globalization;

using Rebex.CmdParse;

/// <summary>
/// Represents options for issuing a PRO license.
/// </summary>
[Verb("__issue", Index = 0)]
[Verb("pro", Index = 1)]
public class IssueProCliOptions
    : IssueLicenseCliOptions
{
    /// <summary>
    /// The company name (license owner).
    /// </summary>
    [Option("company", Required = true)]
    public string? Company { get; set; }

    /// <summary>
    /// Email address to issue the license to.
    /// </summary>
    [Option("email", Required = true)]
    public string? Email { get; set; }

    /// <summary>
    /// End of support date.
    /// </summary>
    [Option("endOfSupport", Required = false)]
    public string? EndOfSupportString
    {
        // Formats with the current culture, so a culture with a non-Gregorian calendar can print a
        // date that the invariant-culture setter would not parse back.
        get =>
            this.EndOfSupport?.ToString("yyyy-MM-dd");
        // Accepts only the exact "yyyy-MM-dd" form, such as "2030-01-31"; any other shape throws
        // FormatException instead of yielding null.
        set =>
            this.EndOfSupport = value != null
            ? DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Null when the option is omitted, since the setter maps a null string to null.
    /// </summary>
    public DateTime? EndOfSupport { get; set; }

    /// <summary>
    /// Maximum machine count.
    /// </summary>
    [Option("machines", Required = true)]
    public int Machines { get; set; }
}
