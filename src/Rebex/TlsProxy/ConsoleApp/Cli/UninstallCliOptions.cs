namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe uninstall" command.
/// </summary>
[Verb("uninstall")]
public class UninstallCliOptions
    : VerbOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-uninstall";
}
