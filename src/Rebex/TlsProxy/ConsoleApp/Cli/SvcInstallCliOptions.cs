namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe svc install" command.
/// </summary>
public class SvcInstallCliOptions
    : SvcInstallCliOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-svc-install";
}
