namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe run" command.
/// </summary>
[Verb("run")]
public class RunCliOptions
    : VerbOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-run";
}
